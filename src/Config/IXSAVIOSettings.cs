namespace CALDAVO.Config
{
    /// <summary>
    /// The settings shared by the whole program; the Settings window changes them while it runs.
    /// </summary>
    public class IXSAVIOSettings
    {
        public static IXSAVIOSettings Instance { get; } = new IXSAVIOSettings();

        /// <summary>
        /// The server's port for the PIN handshake, the commands and the desktop frames.
        /// </summary>
        public int DesktopPort { get; set; } = 32123;

        /// <summary>
        /// The server's port for the computer's sound.
        /// </summary>
        public int AudioPort { get; set; } = 32124;

        /// <summary>
        /// Milliseconds each ping of the network scan, and the PIN handshake, waits for a reply.
        /// </summary>
        public int PingTimeout { get; set; } = 500;

        /// <summary>
        /// 0 to 100; each frame is encoded at JPEG quality 100 minus this.
        /// </summary>
        public int JPGCompressionLevel { get; set; } = 50;
    }
}
