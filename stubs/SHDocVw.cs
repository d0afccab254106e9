// Stand-in for the SHDocVw interop types of Internet Explorer's WebBrowser control: only the members that the control calls.
namespace SHDocVw
{
    public interface IWebBrowser2
    {
        object Document { get; }
    }

    public enum tagREADYSTATE
    {
        READYSTATE_LOADING = 1,
        READYSTATE_COMPLETE = 4
    }
}
