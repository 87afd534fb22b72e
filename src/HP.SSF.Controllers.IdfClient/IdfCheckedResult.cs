/*
 * Shapes of the service's JSON answer, filled by JavaScriptSerializer in IdfChecker by matching
 * property names to keys; IdfChecker rejects an answer whose ProductInstance is null.
 */
using System.Collections.Generic;

namespace HP.SSF.Controllers.IdfClient
{
    public class IdfCheckedResult
    {
        public string ProductInstance { get; set; }
        public List<SfsSolution> SfsResult { get; set; }
    }

    public class SfsSolution
    {
        public string Id { get; set; }
        public string LC { get; set; }
        public SfsSignature Signature { get; set; }
        public string SolutionType { get; set; }
        public string Title { get; set; }
        public string Uri { get; set; }
        public string UriType { get; set; }
    }

    public class SfsSignature
    {
        public string Severity { get; set; }
    }
}
