using MqCenCore;

namespace MqHRITActionExec
{
    /// <summary>
    /// The templates of the projects that the Entra and Intune import names: the configurations project
    /// of its rules, and the entities a rule synchronizes (the choices of its EntitiesToSynchronize),
    /// with the IDs of VNProject.ProjTemplate.
    /// </summary>
    public enum ProjTemplate
    {
        IMPORT_RULES = (int)VNProject.ProjTemplate.IMPORT_RULES,
        USER = (int)VNProject.ProjTemplate.USER,
        COMPUTER = (int)VNProject.ProjTemplate.COMPUTER,
        ENTRA_DEVICE = (int)VNProject.ProjTemplate.ENTRA_DEVICE
    }
}
