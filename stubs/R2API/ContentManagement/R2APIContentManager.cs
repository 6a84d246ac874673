// Stand-in for R2API's R2API.ContentManagement namespace, which src imports without using a member of it.
namespace R2API.ContentManagement
{
    public static class R2APIContentManager
    {
    }
}
