/*
 * One solution entry stored in the saved JSON; all values are strings. GetMessages fills only Id,
 * LC, Severity, SolutionType, Title, Uri and UriType from each SFS result.
 */
using System;

namespace SolutionFinder
{
    public class IDFSolution
    {
        public string Id { get; set; }
        public string CollectionId { get; set; }
        public string Severity { get; set; }
        public string CC { get; set; }
        public string LC { get; set; }
        public string DocumentDisclosure { get; set;}
        public string Title { get; set; }
        public string Description { get; set; }
        public string Created { get; set; }
        public string ContentUpdated { get; set; }
        public string Uri { get; set;}
        public string UriType { get; set; }
        public string SolutionType { get; set; }
    }
}
