namespace BrineNo.Resources
{
    /// <summary>
    /// Switches for automated test runs. In test mode requests go without a proxy or User-Agent,
    /// and stored credentials are never wiped.
    /// </summary>
    public class GlobalTestResources
    {
        public static GlobalTestResources Instance { get; } = new GlobalTestResources();

        private GlobalTestResources()
        {
        }

        public bool IsInTestMode { get; set; }
    }
}
