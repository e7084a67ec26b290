/*
 * Plain data holder with two settable text properties, obj and source.
 */
namespace WelveTo.print
{
    public class printm
    {
        public string obj { get; set; }
        public string source { get; set; }
    }
}
