namespace Obrabex.Mobile.Mail.Common.Hints
{
    /// <summary>
    /// Start hint: open the secure package at a file path or reader link.
    /// </summary>
    public class OpenContainerStartupHint
    {
        public OpenContainerStartupHint(string containerPath)
        {
            ContainerPath = containerPath;
        }

        public string ContainerPath { get; }
    }
}
