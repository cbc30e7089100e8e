namespace Obrabex.Common.Diagnostics
{
#if XAMARIN
    using Xamarin;
#endif
    public struct SyslogEvent
    {
        public string Header;
        public string Msg;

        public override string ToString()
        {
            return this.Header + " " + this.Msg;
        }
    }
}
