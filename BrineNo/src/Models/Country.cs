namespace BrineNo.Models
{
    /// <summary>
    /// A country offered on the address form. Code is the ISO 3166 alpha-2 code (e.g. "GB").
    /// </summary>
    public class Country
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
