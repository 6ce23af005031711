/*
 * Three values describing a registration change, including a failure case.
 */
namespace IBardService.GuiCommunication
{
    public enum ChangeAction
    {
        Registred , UnRegistred, RegistrationFailed
    }
}
