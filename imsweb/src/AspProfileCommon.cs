// Mono's ASP.NET generates a class ProfileCommon of its own (global namespace) that derives from the
// type named by web.config's <profile inherits>, and its page compiler refers to ProfileCommon by its
// simple name from the pages' namespace, ASP. This class is that inherited type: it derives from the
// application's ProfileCommon, whose properties are then the profile's properties, and the pages find
// it instead of two global ProfileCommon types.
namespace ASP
{
    public class ProfileCommon : global::ProfileCommon
    {
    }
}
