namespace Horizon.Recording.Common.Types
{
    /// <summary>What an agent keeps about the server it is paired with.</summary>
    public class SystemPairingData
    {
        private const string Hidden = "********";

        public string ConnectionURI { get; set; }
        public string ThumbPrint { get; set; }
        public RegisteredMachine MachineInfo { get; set; }
        public MachineToken Token { get; set; }

        /// <summary>Masks the tokens so this copy can be shown or logged.</summary>
        public void SecureData()
        {
            if (MachineInfo != null && !string.IsNullOrEmpty(MachineInfo.RefreshToken))
            {
                MachineInfo.RefreshToken = Hidden;
            }

            if (Token != null)
            {
                if (!string.IsNullOrEmpty(Token.JWT))
                {
                    Token.JWT = Hidden;
                }

                if (!string.IsNullOrEmpty(Token.RefreshToken))
                {
                    Token.RefreshToken = Hidden;
                }
            }
        }
    }
}
