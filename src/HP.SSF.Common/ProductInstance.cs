/*
 * Holds the URL of one product instance, set once at construction.
 */
namespace HP.SSF.Common
{
    public class ProductInstance
    {
        public ProductInstance(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }
}
