using System.Web;

namespace ASP
{
    // The application class that Global.asax inherits; the page casts its ApplicationInstance to it.
    public class GlobalParam : HttpApplication
    {
    }
}
