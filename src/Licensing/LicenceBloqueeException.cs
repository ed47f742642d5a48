namespace SyvaLor.Licensing;

/// <summary>
/// Exception levée quand une action nécessite une licence valide mais que
/// la période d'essai / quota est dépassé.
/// </summary>
public class LicenceBloqueeException : Exception
{
    /// <summary>
    /// The message is shown as is, so it should be readable by the end user.
    /// </summary>
    public LicenceBloqueeException(string message) : base(message) { }
}
