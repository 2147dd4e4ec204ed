using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using ElementNames;

namespace ElementNames
{
	internal struct FormatCodes
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string FormatName(int e)
		{
			switch (e)
			{
			case 0:
				return "S3.2NormalMode.";
			case 8:
				return "H";
			case 9:
				return "P";
			case 16:
				return "Active";
			case 17:
				return "Disabled.";
			case 18:
				return "CommunicationDisables.";
			case 24:
				return "NONE";
			case 25:
				return "ODD";
			case 26:
				return "EVEN";
			case 28:
				return "MARK";
			case 32:
				return "ONE";
			case 36:
				return "ONE.FIVE";
			case 40:
				return "TWO";
			case 41:
				return "One";
			case 42:
				return "Two";
			case 44:
				return "OneAndHalf";
			}
			return "ItemValIndexOutOfBounds";
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static int FormatCode(string e)
		{
			bool flag = e == "Active";
			int result;
			if (flag)
			{
				result = 16;
			}
			else
			{
				bool flag2 = e == "S3.2NormalMode.";
				if (flag2)
				{
					result = 0;
				}
				else
				{
					bool flag3 = e == "H";
					if (flag3)
					{
						result = 8;
					}
					else
					{
						bool flag4 = e == "P";
						if (flag4)
						{
							result = 9;
						}
						else
						{
							bool flag5 = e == "ONE.FIVE";
							if (flag5)
							{
								result = 36;
							}
							else
							{
								bool flag6 = e == "ONE";
								if (flag6)
								{
									result = 32;
								}
								else
								{
									bool flag7 = e == "One";
									if (flag7)
									{
										result = 41;
									}
									else
									{
										bool flag8 = e == "Two";
										if (flag8)
										{
											result = 42;
										}
										else
										{
											bool flag9 = e == "OneAndHalf";
											if (flag9)
											{
												result = 44;
											}
											else
											{
												bool flag10 = e == "TWO";
												if (flag10)
												{
													result = 40;
												}
												else
												{
													bool flag11 = e == "NONE";
													if (flag11)
													{
														result = 24;
													}
													else
													{
														bool flag12 = e == "ODD";
														if (flag12)
														{
															result = 25;
														}
														else
														{
															bool flag13 = e == "EVEN";
															if (flag13)
															{
																result = 26;
															}
															else
															{
																bool flag14 = e == "MARK";
																if (flag14)
																{
																	result = 28;
																}
																else
																{
																	bool flag15 = e == "CommunicationDisables.";
																	if (flag15)
																	{
																		result = 18;
																	}
																	else
																	{
																		bool flag16 = e == "Disabled.";
																		if (flag16)
																		{
																			result = 17;
																		}
																		else
																		{
																			result = -1;
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static FormatCodes()
		{
			LicenseManager.Validate(typeof(FormatCodes));
		}
	}
}
