namespace BrineNo.Models.ParentsEvening
{
    /// <summary>
    /// A parents' evening as a whole.
    /// </summary>
    public class ParentsEveningSummary
    {
        public string Name { get; set; }

        /// <summary>
        /// Whether parents may leave a note for the teacher with their booking.
        /// </summary>
        public bool AllowParentsNotes { get; set; }
    }
}
