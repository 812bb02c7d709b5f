using System;
using System.Globalization;

namespace Quanotra.CresusUpdater
{
    /// <summary>
    /// The <c>SoftwareRecord</c> element represents information about a
    /// specific software product and contains information such as the
    /// software name and version information.
    /// </summary>
    public class SoftwareRecord : IComparable<SoftwareRecord>
    {
        #region Properties

        /// <summary>
        /// Gets or sets the name of the URL.
        /// </summary>
        /// <value>
        /// The name of the URL.
        /// </value>
        public string UrlName
        {
            get
            {
                return this.urlName;
            }
            set
            {
                this.urlName = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the software product.
        /// </summary>
        /// <value>
        /// The name of the software product.
        /// </value>
        public string ProductName
        {
            get
            {
                return this.productName;
            }
            set
            {
                this.productName = value;
            }
        }

        /// <summary>
        /// Gets or sets the installed version of the software.
        /// </summary>
        /// <value>
        /// The installed version of the software.
        /// </value>
        public string InstalledVersion
        {
            get
            {
                return this.installedVersion;
            }
            set
            {
                this.installedVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets the latest available version of the software.
        /// </summary>
        /// <value>
        /// The latest available version of the software.
        /// </value>
        public string AvailableVersion
        {
            get
            {
                return this.availableVersion;
            }
            set
            {
                this.availableVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets the last notification date.
        /// </summary>
        /// <value>
        /// The last notification date.
        /// </value>
        public DateTime LastNotificationDate
        {
            get
            {
                return this.lastNotificationDate;
            }
            set
            {
                this.lastNotificationDate = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="SoftwareRecord"/> is notified for new version.
        /// </summary>
        /// <value>
        /// <c>true</c> if notify for new version; otherwise, <c>false</c>.
        /// </value>
        public bool NotifyNewVersion
        {
            get
            {
                return this.notifyNewVersion;
            }
            set
            {
                this.notifyNewVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets the product installation identifier.
        /// </summary>
        /// <value>
        /// The product installation identifier.
        /// </value>
        public string ProductInstallID
        {
            get
            {
                return this.productInstallID;
            }
            set
            {
                this.productInstallID = value;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            // Only these four fields are written, separated by '|'. ProductName, NotifyNewVersion
            // and ProductInstallID are not persisted and are back at their defaults after Parse. A
            // '|' inside a field shifts the fields when read back.
            return this.UrlName + "|" + this.InstalledVersion + "|" + this.AvailableVersion + "|" + SoftwareRecord.DateToString (this.LastNotificationDate);
        }

        /// <summary>
        /// Parses a record from its text representation.
        /// </summary>
        /// <param name="text">
        /// The text produced by <see cref="ToString"/>.
        /// </param>
        /// <returns>
        /// The software record.
        /// </returns>
        public static SoftwareRecord Parse(string text)
        {
            // Expects at least four '|'-separated fields in ToString order; with fewer the
            // indexing below throws.
            string[] words = text.Split ('|');

            return new SoftwareRecord
			{
				UrlName = words[0],
				InstalledVersion = words[1],
				AvailableVersion = words[2],
				LastNotificationDate = SoftwareRecord.StringToDate (words[3])
			};
        }

        /// <summary>
        /// Dates to string.
        /// </summary>
        /// <param name="date">
        /// The date.
        /// </param>
        /// <returns>
        /// The <c>string</c> containing the stored date information.
        /// </returns>
        private static string DateToString(DateTime date)
        {
            // Stored as year and day of year with invariant digits, so the time of day is dropped.
            // The default DateTime becomes "1.1".
            return string.Format (CultureInfo.InvariantCulture, "{0}.{1}", date.Year, date.DayOfYear);
        }

        /// <summary>
        /// Strings to date.
        /// </summary>
        /// <param name="text">
        /// The text.
        /// </param>
        /// <returns>
        /// The parsed <see cref="DateTime"/>.
        /// </returns>
        private static DateTime StringToDate(string text)
        {
            string[] words = text.Split ('.');

            // Both parts are parsed with the invariant culture, matching DateToString.
            int year = int.Parse (words[0], CultureInfo.InvariantCulture);
            int dayOfYear = int.Parse (words[1], CultureInfo.InvariantCulture);

            // Day of year 1 adds no days to the first day of the year, and 32 adds 31. The result
            // is always at midnight.
            return new DateTime (year, 1, 1) + new TimeSpan (dayOfYear - 1, 0, 0, 0);
        }

        /// <summary>
        /// Determines whether the update rights of the serial (<see cref="ProductInstallID"/>)
        /// still run today.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the serial holds a date and today is not after it; otherwise, <c>false</c>.
        /// </returns>
        public bool IsSerialWithinLimits()
        {
            DateTime? limit = this.GetSerialLimit ();

            return limit.HasValue && DateTime.Today <= limit.Value;
        }

        /// <summary>
        /// Gets the date up to which the update rights run, or <c>null</c> when they do not run.
        /// </summary>
        public DateTime? GetSerialValidUntil()
        {
            return this.IsSerialWithinLimits () ? this.GetSerialLimit () : null;
        }

        /// <summary>
        /// Gets the date since which the update rights are past, or <c>null</c> when they still
        /// run or the serial holds no date.
        /// </summary>
        public DateTime? GetSerialInvalidSince()
        {
            return this.IsSerialWithinLimits () ? null : this.GetSerialLimit ();
        }

        /// <summary>
        /// The update rights run to the date written as the serial's last dash-separated group,
        /// in the form yyyyMMdd (e.g. "...-20231231"); <c>null</c> when there is no such group.
        /// </summary>
        private DateTime? GetSerialLimit()
        {
            if (this.ProductInstallID == null)
            {
                return null;
            }

            string[] groups = this.ProductInstallID.Split ('-');
            DateTime limit;

            if (DateTime.TryParseExact (groups[groups.Length - 1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out limit))
            {
                return limit;
            }

            return null;
        }


        #region IComparable<SoftwareRecord> Members

        public int CompareTo(SoftwareRecord other)
        {
            // Orders by UrlName with the current culture's comparison. A null UrlName on this
            // record throws.
            return this.UrlName.CompareTo (other.UrlName);
        }

        #endregion
        #endregion

        #region Variables

        string urlName;

        string productName;

        string installedVersion;

        string availableVersion;

        DateTime lastNotificationDate;

        bool notifyNewVersion;

        string productInstallID;
        #endregion
    }
}
