/*
 * Carries one device's hardware, installed-driver and package details as public fields alone, with
 * no methods or checks, so each value, dates and versions included, is whatever text the filling
 * code writes.
 */
namespace DriverInfoNamespace
{
    /// <summary>
    /// One wanted or found device with its newest compatible driver and its installed package.
    /// </summary>
    public class DriverInfo
    {
        /// <summary>
        /// Left unset, this and the other bool fields are false and every string field is null.
        /// </summary>
        public bool hardwareFound;
        public string hwSignature;
        public string hwDescription;
        public bool currentDriverInstalled;
        public string DriverClassGUID;
        public string infFile;
        public bool is4ID;
        public string currentDriverDate;
        public string currentDriverManufacturer;
        public string currentDriverDescription;
        public string currentDriverVersion;
        public string registrySubkey;
        public string currentPackageDate;
        public string currentPackageVersion;
        public string availablePackageVersion;
        public string availablePackageDate;
        public string availablePackageName;
    }
}
