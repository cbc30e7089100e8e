namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    /// <summary>
    /// Regular expression match on the extracted text and metadata of a file
    /// </summary>
    internal class TextREngine : RegexEngine
    {
        public override string Id => "textr";
    }
}
