using MqCenCore;

namespace MqCenX20
{
    /// <summary>
    /// A project as the desktop host sees it: its ID and its records manager.
    /// </summary>
    public class CMqProject
    {
        public CMqProject(VNProject project)
        {
            Project = project;
            Record = new CMqRecordsMgr(project);
        }

        public VNProject Project { get; }
        public object ProjectID => Project.ID;
        public CMqRecordsMgr Record { get; }
    }
}
