using System;

namespace GaltaVan.Licensing
{
    /// <summary>
    /// Immutable description of the product release that the evaluation and registration checks
    /// compare against. It holds the evaluation length, the version, the release date and the
    /// starting state.
    /// </summary>
    internal sealed class ProductLicenseInfo
    {
        /// <summary>
        /// Initializes a new instance of ProductLicenseInfo.
        /// </summary>
        internal ProductLicenseInfo(int defaultEvaluationUsageDays, 
                                    Version currentVersion,
                                    DateTime releaseDate,
                                    RegistrationState initialState)
        {
            // Number of evaluation days granted when an evaluation is started or reset.
            this.DefaultEvaluationUsageDays = defaultEvaluationUsageDays;
            // A newer CurrentVersion than the stored evaluation version restarts the evaluation in
            // RegistrationStatus.
            this.CurrentVersion = currentVersion;
            // Registrations whose expiration date is earlier than this date are treated as expired
            // for this release.
            this.ReleaseDate = releaseDate;
            // State assigned when an evaluation starts or a registration is removed.
            this.InitialState = initialState;
        }

        /// <summary>
        /// Gets the default number of days of the evaluation period.
        /// </summary>
        internal int DefaultEvaluationUsageDays { get; private set; }

        /// <summary>
        /// Gets the current version of the product.
        /// </summary>
        internal Version CurrentVersion { get; private set; }

        /// <summary>
        /// Gets the exact release date/time of the product.
        /// </summary>
        internal DateTime ReleaseDate { get; private set; }

        /// <summary>
        /// Gets the initial licesne state.
        /// </summary>
        internal RegistrationState InitialState { get; private set; }
    }
}
