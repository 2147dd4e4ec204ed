using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using App.Startup;
using LicenseSupport;




namespace TimeStamping
{
    /// <summary>
    /// The static constructor validates the license once, before any timestamp method first runs.
    /// </summary>
    [LicenseProvider(typeof(LicenseKeyProvider))]
    class TimeStampHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static String GetTimeStampSeconds()
		{
			//year,month,day,hour,minute,second
			DateTime now = DateTime.Now;
			// Fields are zero-padded to a fixed width, so hour 9, minute 5, second 7 gives "090507"
			// at the end and the stamps sort in time order.
			return String.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
        public static String GetTimeStampMilliseconds()
		{
			//year,month,day,hour,minute,second,millisecond
			DateTime now = DateTime.Now;
			// Milliseconds are padded too, so 7 ms adds "007".
			return String.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D3}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckDateWindow()
		{
			TimeSpan elapsed = DateTime.Now - new DateTime(2013, 9, 10);
			if (elapsed.Days>1) return(true);
            return (true);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
        public TimeStampHelper()
        {
			StartupHelper.Initialize();
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        static TimeStampHelper()
        {
			LicenseManager.Validate(typeof(TimeStampHelper));
        }
    }
}
