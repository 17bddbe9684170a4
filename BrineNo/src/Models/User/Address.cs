namespace BrineNo.Models.User
{
    /// <summary>
    /// A postal address as entered on the name and address form. Country holds the ISO code of a
    /// <see cref="Models.Country"/> (e.g. "GB").
    /// </summary>
    public class Address
    {
        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Postcode { get; set; }

        public string Country { get; set; }
    }
}
