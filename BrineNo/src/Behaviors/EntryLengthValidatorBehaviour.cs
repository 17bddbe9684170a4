namespace BrineNo.Behaviors
{
    /// <summary>
    /// The name the XAML uses for Utility.EntryLengthValidator: keeps an Entry's text to at most
    /// MaxLength characters.
    /// </summary>
    public class EntryLengthValidatorBehaviour : Utility.EntryLengthValidator
    {
    }
}
