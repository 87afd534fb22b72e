/*
 * Pairs a device's serial number with its solution-query product instance.
 */
using HP.SSF.Common;


namespace SolutionFinder
{
    public class DeviceInfo
    {
        public string SerialNumber { get; set; }
        public ProductInstance ProdInstance { get; set; }
    }
}
