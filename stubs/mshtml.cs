// Stand-in for the mshtml interop types of Internet Explorer: only the members that the control calls.
namespace mshtml
{
    public interface IHTMLDocument2
    {
        IHTMLElement body { get; }
    }

    public interface IHTMLElement
    {
    }

    public interface IHTMLElement2
    {
        int scrollWidth { get; }
        int scrollHeight { get; }
    }
}
