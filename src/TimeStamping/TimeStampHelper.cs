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
			// Fields are not zero-padded, so the length varies. Hour 9, minute 5, second 7 gives
			// "957" at the end.
			return String.Format("{0}{1}{2}{3}{4}{5}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
        public static String GetTimeStampMilliseconds()
		{
			//year,month,day,hour,minute,second,millisecond
			DateTime now = DateTime.Now;
			// Milliseconds are appended unpadded too, so 7 ms adds "7" rather than "007".
			return String.Format("{0}{1}{2}{3}{4}{5}{6}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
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
