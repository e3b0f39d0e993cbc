/*
 * Plain data types with no behavior: a versioned list of review rules, per-device results, three
 * nullable security flags and a portal base URL, all held as settable properties.
 */
using System.Collections.Generic;

namespace TelriRa {
    internal sealed class ReviewRule {
        public string pattern { get; set; }
        public string reason { get; set; }
        public int severity { get; set; }
    }

    internal sealed class RuleSet {
        public int version { get; set; }
        public List<ReviewRule> reviewRules { get; set; }
    }

    internal sealed class DeviceResult {
        public string status { get; set; }
        public string name { get; set; }
        /// <summary>
        /// The @ prefix lets the keyword class serve as the property name.
        /// </summary>
        public string @class { get; set; }
        public string reason { get; set; }
        public string deviceIdSha256 { get; set; }
        /// <summary>
        /// Internal, unlike its public siblings, so only this assembly can read or set it.
        /// </summary>
        internal string RawId { get; set; }
    }

    internal sealed class SecurityResult {
        /// <summary>
        /// Nullable, so an unset value stays distinct from false.
        /// </summary>
        public bool? secureBoot { get; set; }
        public bool? tpmReady { get; set; }
        public bool? testSigning { get; set; }
    }


    internal sealed class PortalConfig {
        public string portalBaseUrl { get; set; }
    }

}
