/*
 * Enumerations of data versions and measured quantities used by the MLS downloaders.
 */
namespace MLSSatelliteWVMRLibrary
{
    public enum MLSVersion  { V3, V4, V5, UNKNOWN };
    public enum MLSDataType { H2O, O3, SO2, Temperature };
}
