namespace AccessTrackControlManager
{
    /// <summary>
    /// Error messages to show to the user
    /// </summary>
    class ErrorsTray
    {
        /// <summary>
        /// Text is shown to the user verbatim.
        /// </summary>
        public const string Error_GetControl = "Não é possível controlar o terminal!";
        public const string Error_FreeDevice = "Erro ao libertar terminal";
    }
}
