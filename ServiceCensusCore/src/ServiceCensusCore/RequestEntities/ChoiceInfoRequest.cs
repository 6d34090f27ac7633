/*
 * Request body naming a project, a field and one of that field's choices, by name and ID.
 */
namespace ServiceCensusCore.RequestEntities
{
    public class ChoiceInfoRequest
    {
        public int ProjID { get; set; }
        public int FieldID { get; set; }
        public string ChoiceName { get; set; }
        public int ChoiceID { get; set; }
    }
}
