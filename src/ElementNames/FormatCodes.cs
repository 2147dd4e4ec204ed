/*
 * Maps fixed integer codes to short text names and back, for 16 pairs kept identical in both
 * directions: FormatName(36) gives "ONE.FIVE" and FormatCode("ONE.FIVE") gives 36. Values outside
 * the table fall back to "ItemValIndexOutOfBounds" one way and -1 the other. Neither method
 * depends on the other, and no state is shared beyond the type's license check.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using ElementNames;

namespace ElementNames
{
	/// <summary>
	/// Holds only static members, so it is never instantiated to be used; its static constructor
	/// runs the license check before either lookup runs.
	/// </summary>
	internal struct FormatCodes
	{
		/// <summary>
		/// Codes are sparse (0, 8, 9, 16–18, 24–26, 28, 32, 36, 40–42, 44), so any gap such as 1 or
		/// 30 lands on the fallback string.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string FormatName(int code)
		{
			switch (code)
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
			// The fallback is not in the reverse table, so FormatCode on this string returns -1
			// rather than a code.
			return "ItemValIndexOutOfBounds";
		}

		/// <summary>
		/// Comparison is ordinal and case-sensitive, so "ONE" gives 32 and "One" gives 41. The
		/// names are all distinct, so the order of the tests does not change any result.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static int FormatCode(string name)
		{
			int result;
			if (name == "Active")
			{
				result = 16;
			}
			else
			{
				if (name == "S3.2NormalMode.")
				{
					result = 0;
				}
				else
				{
					if (name == "H")
					{
						result = 8;
					}
					else
					{
						if (name == "P")
						{
							result = 9;
						}
						else
						{
							if (name == "ONE.FIVE")
							{
								result = 36;
							}
							else
							{
								if (name == "ONE")
								{
									result = 32;
								}
								else
								{
									if (name == "One")
									{
										result = 41;
									}
									else
									{
										if (name == "Two")
										{
											result = 42;
										}
										else
										{
											if (name == "OneAndHalf")
											{
												result = 44;
											}
											else
											{
												if (name == "TWO")
												{
													result = 40;
												}
												else
												{
													if (name == "NONE")
													{
														result = 24;
													}
													else
													{
														if (name == "ODD")
														{
															result = 25;
														}
														else
														{
															if (name == "EVEN")
															{
																result = 26;
															}
															else
															{
																if (name == "MARK")
																{
																	result = 28;
																}
																else
																{
																	if (name == "CommunicationDisables.")
																	{
																		result = 18;
																	}
																	else
																	{
																		if (name == "Disabled.")
																		{
																			result = 17;
																		}
																		else
																		{
																			// Null or unknown names end here, because string
																			// equality with null is simply false.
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
			// LicenseManager.Validate throws LicenseException when no license is granted; from a
			// type initializer this surfaces as TypeInitializationException on first use and
			// leaves the type unusable.
			LicenseManager.Validate(typeof(FormatCodes));
		}
	}
}
