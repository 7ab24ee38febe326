// Stand-in for Xceed.Zip (outside library): the licence key setting. The key is kept as given and
// not checked here.
namespace Xceed.Zip
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}
