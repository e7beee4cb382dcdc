// Stand-in for Jotunn's NetworkCompatibility attribute: a mod's rule for which peers may connect.
using System;

namespace Jotunn.Utils
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
