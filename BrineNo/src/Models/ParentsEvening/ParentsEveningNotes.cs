namespace BrineNo.Models.ParentsEvening
{
    /// <summary>
    /// The notes of a booking: the parent's for the teacher, and the teacher's.
    /// </summary>
    public class ParentsEveningNotes
    {
        public string ParentNote { get; set; }

        public string TeacherNote { get; set; }
    }
}
