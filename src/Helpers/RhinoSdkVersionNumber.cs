/*
 * Packs and unpacks version numbers that combine a major and minor number, a build date and a
 * branch into one 32-bit value with the high bit set. The date is stored as (year − 2000) × 367 +
 * day of year, using the Gregorian day-count tables. Parse also accepts an older decimal
 * year-month-day form, re-packs it through Construct, then splits the packed value by successive
 * division, branch first and major last.
 */
namespace Yak.Helpers
{
    internal class RhinoSdkVersionNumber
    {
        /// <summary>
        /// A year is leap when divisible by 4 and either by 400 or not by 100, and years before
        /// 1624 never are; for example, 2000 is leap and 2100 is not.
        /// </summary>
        static bool ON_IsGregorianLeapYear(uint year)
        {
            return (year >= 1624 && (0 == (year % 4) && (0 == (year % 400) || 0 != (year % 100))));
        }

        /// <summary>
        /// Returns the 1-based day of the year, or 0 for a bad month or a date past the month's
        /// end. For example, 2024-03-01 gives 60 + 1 = 61, while 2023-02-30 gives 31 + 30 = 61,
        /// which is more than 59, so 0.
        /// </summary>
        static uint ON_DayOfGregorianYear(uint year, uint month, uint date)
        {
            uint rc = 0;
            if (year >= FIRST_GREGORIAN_YEAR && month >= 1 && month <= 12 && date >= 1 && date <= 31)
            {
                uint[] csum = YearDayCount(year);
                rc = csum[month - 1] + date;
                if (rc > csum[month])
                    rc = 0;
            }
            return rc;
        }

        /// <summary>
        /// Cumulative days before each month, with index 12 holding the year length; a new array
        /// comes back on every call.
        /// </summary>
        static uint[] CommonYearDayCount()
        {
            return new uint[] { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334, 365 };
        }

        static uint[] LeapYearDayCount()
        {
            return new uint[] { 0, 31, 60, 91, 121, 152, 182, 213, 244, 274, 305, 335, 366 };
        }

        static uint[] YearDayCount(uint year)
        {
            if (!ON_IsGregorianLeapYear(year))
                return CommonYearDayCount();

            return LeapYearDayCount();
        }

        static uint ON_DaysInMonthOfGregorianYear(uint year, uint month)
        {
            uint rc = 0;
            if (year >= FIRST_GREGORIAN_YEAR && month >= 1 && month <= 12)
            {
                uint[] csum = YearDayCount(year);
                rc = csum[month] - csum[month - 1];
            }
            return rc;
        }

        /// <summary>
        /// Checks the decimal form yyyymmddn: a year from 2000 to 2099, a real calendar date, and a
        /// last digit that matches the archive major or one of the year-dependent allowed values.
        /// For example, 201405125 gives year 2014, month 5, day 12 and minor 5, accepted because 5
        /// is allowed from 2006.
        /// </summary>
        static bool ON_VersionNumberIsYearMonthDateFormat(uint archive_3dm_version, uint version_number)
        {
            bool rc = false;
            uint min_year = 2000;
            uint max_year = 2100;
            if (version_number >= min_year * 100000 + 1010
                && version_number < max_year * 100000)
            {
                uint date_part = (version_number / 10) % 100;
                uint month_part = (version_number / 1000) % 100;
                uint year_part = version_number / 100000;
                if (year_part >= min_year && year_part < max_year
                    && month_part >= 1 && month_part <= 12
                    && date_part >= 1 && date_part <= ON_DaysInMonthOfGregorianYear(year_part, month_part))
                {
                    // Archive versions of 50 or more that are multiples of ten are divided by ten;
                    // for example, 60 becomes 6 and 4 stays 4.
                    uint arch_vmajor = (archive_3dm_version >= 50 && 0 == (archive_3dm_version % 10))
                        ? archive_3dm_version / 10
                        : archive_3dm_version;
                    uint yymmdd_minor = version_number % 10;
                    // One exact value with a final 0 counts as minor 5, and a final 9 up to 2016
                    // stands for the archive major.
                    if (0 == yymmdd_minor && 200612060 == version_number)
                        yymmdd_minor = 5;
                    else if (9 == yymmdd_minor && year_part <= 2016)
                        yymmdd_minor = arch_vmajor;
                    if ((0 != yymmdd_minor && yymmdd_minor == arch_vmajor)
                        || (yymmdd_minor <= 4 && year_part <= 2011)
                        || (5 == yymmdd_minor && year_part >= 2006)
                        || (6 == yymmdd_minor && year_part >= 2012))
                    {
                        rc = true;
                    }
                }
            }
            return rc;
        }

        /// <summary>
        /// Finds the first month whose cumulative total reaches day_of_year; for example, day 61 in
        /// 2024 gives March 1. A day past the year's end, or day 0, leaves month and date zero and
        /// returns false.
        /// </summary>
        static bool ON_GetGregorianMonthAndDayOfMonth(uint year, uint day_of_year, ref uint month, ref uint date)
        {
            uint m = 0;
            uint dom = 0;
            if (year >= FIRST_GREGORIAN_YEAR)
            {
                uint[] csum = YearDayCount(year);
                m = 1;
                for (; m <= 12; m++)
                {
                    if (day_of_year <= csum[m])
                    {
                        dom = day_of_year - csum[m - 1];
                        break;
                    }
                }
                if (0 == dom)
                    m = dom;
            }
            month = m;
            date = dom;
            return (0 != dom);
        }

        /// <summary>
        /// Inverse of ON_VersionNumberTime: the remainder by 367 is the day of year and the
        /// quotient is years after 2000. For example, 8869 = 24 × 367 + 61 gives 2024-03-01. Time 0
        /// or year offsets of 100 or more give all zeros.
        /// </summary>
        static bool ON_VersionNumberTimeDeconstruct(uint time, ref uint time_year, ref uint time_month, ref uint time_day_of_month)
        {
            uint y = 0, m = 0, d = 0;
            uint t = time;
            if (t > 0)
            {
                uint day_of_year = (t % 367);
                t /= 367;
                if (day_of_year > 0 && t < 100)
                {
                    y = t + 2000;
                    if (!ON_GetGregorianMonthAndDayOfMonth(y, day_of_year, ref m, ref d))
                    {
                        y = m = d = 0;
                    }
                }
            }
            time_year = y;
            time_month = m;
            time_day_of_month = d;
            return (0 != m);
        }

        static uint ON_VersionNumberTime(uint year, uint month, uint day_of_month)
        {
            uint rc;
            // Years outside 2000 to 2099 and invalid dates give time 0; 367 slots per year leave
            // room for a 366th day without overlapping the next year.
            uint day_of_year = (year >= 2000 && year < 2100) ? ON_DayOfGregorianYear(year, month, day_of_month) : 0;
            if (day_of_year > 0)
            {
                rc = (year - 2000) * 367 + day_of_year;
            }
            else
                rc = 0;

            return rc;
        }

        internal static uint ON_VersionNumberConstruct(uint major_version, uint minor_version, uint year, uint month, uint day_of_month, uint branch)
        {
            // Out-of-range parts are clamped to their maximum, except branch, which becomes 0.
            uint time = ON_VersionNumberTime(year, month, day_of_month);
            if (time > TIME_MAX) time = TIME_MAX;
            if (branch > BRANCH_MAX) branch = 0;
            if (minor_version > MINOR_MAX) minor_version = MINOR_MAX;
            if (major_version > MAJOR_MAX) major_version = MAJOR_MAX;
            // Mixed-radix packing: major × 128 + minor, times 65536 plus time, times 4 plus
            // branch, with the high bit set. For example, major 8, minor 0, time 8869 and branch 0
            // give (1024 × 65536 + 8869) × 4 = 268470932, then OR 0x80000000.
            return (0x80000000 // 0x80000000 is a mask used to distinguish negative and positive version numbers
                | ((((major_version) * (MINOR_MAX + 1U) + minor_version) * (TIME_MAX + 1U) + time) * (BRANCH_MAX + 1U) + branch));

        }

        internal static bool ON_VersionNumberParse(uint version_number, ref uint version_major, ref uint version_minor, ref uint version_year, ref uint version_month, ref uint version_day_of_month, ref uint version_branch)
        {
            uint n;
            uint a = version_number;

            // Passing 0 as the archive version means no archive major can match, so only the
            // year-based rules accept the value.
            if (ON_VersionNumberIsYearMonthDateFormat(0, a))
            {
                // Digits are peeled from the right: last digit, then day, then month, leaving the
                // year in a. The value is then re-packed so that the shared path below can split
                // it.
                uint major = a % 10;
                a = (a / 10);
                uint dd = a % 100;
                a = (a / 100);
                uint mm = a % 100;
                a = (a / 100);

                if (0 == major && 200612060 == version_number)
                    major = 5;
                else if (0 == major)
                    major = 2;  // Block issued versions. There were no good ways to map these to old files.
                          // It seams like a lot of pain for very little gain so 2 is returned.
                else if (9 == major && a < 2017)
                    major = 5;

                a = ON_VersionNumberConstruct(major, 0, a, mm, dd, 0);
            }

            // Values without the high bit are not packed versions and decode as all zeros with a
            // false result.
            if (0 != (0x80000000 & a))
                a &= 0x7fffffff;
            else
                a = 0;

            // Unpacking runs in reverse order of packing: branch, then time, then minor, leaving
            // major.
            n = BRANCH_MAX + 1;
            version_branch = (a % n);
            a /= n;
            n = TIME_MAX + 1;
            uint version_number_time = (a % n);
            a /= n;
            bool bResult = ON_VersionNumberTimeDeconstruct(version_number_time, ref version_year, ref version_month, ref version_day_of_month);
            n = MINOR_MAX + 1;
            version_minor = (a % n);
            a /= n;
            version_major = (a);

            // The result reflects only whether the date decoded; the other outputs are filled in
            // either way.
            return bResult;
        }

        /// <summary>
        /// These limits set the packing radices, so changing any of them changes how every existing
        /// number decodes.
        /// </summary>
        private static uint BRANCH_MAX = 3;
        private static uint MINOR_MAX = 127;
        private static uint MAJOR_MAX = 63;
        private static uint TIME_MAX = 65535;

        /// <summary>
        /// The date helpers return zero for years before this one.
        /// </summary>
        private static uint FIRST_GREGORIAN_YEAR = 1582;
    }
}
