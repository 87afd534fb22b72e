/*
 * Input to FindSolutions: the service names to request and the instances to query.
 */
using HP.SSF.Common;

namespace HP.SSF.Controllers.IdfClient
{
    public class IdfClientParams
    {
        public string[] Services { get; set; }
        public ProductInstance[] ProductInstances { get; set; }
    }
}
