namespace Horizon.Recording.WebAPI.Models.Authentication
{
    /// <summary>
    /// Outcome of LDAPHelper.TestConfiguration: ErrorReason says which step failed and why.
    /// </summary>
    public class LDAPTestResult
    {
        public bool Result { get; set; }
        public string ErrorReason { get; set; }
    }
}
