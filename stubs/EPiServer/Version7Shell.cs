// Stand-in for EPiServer 7's edit shell (not available here): editor hints, editor descriptors and
// the metadata they shape, and REST stores: MVC controllers that RestStoreModule routes at
// ~/ui/stores/{store name}/, calling the action named by the HTTP method (Get for GET).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;

namespace EPiServer.Framework.DataAnnotations
{
    /// <summary>Names the editor (UIHint) of a property class.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class EditorHintAttribute : Attribute
    {
        public EditorHintAttribute(string uiHint)
        {
            UIHint = uiHint;
        }

        public string UIHint { get; private set; }
    }
}

namespace EPiServer.Shell.ObjectEditing
{
    /// <summary>What the shell tells a client-side editor: the value (Model), the editor's class and its configuration.</summary>
    public class ExtendedMetadata
    {
        public object Model { get; set; }
        public string ClientEditingClass { get; set; }
        public IDictionary<string, object> EditorConfiguration { get; } = new Dictionary<string, object>();
    }

    /// <summary>Names the client-side editor of a property control.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ClientEditorAttribute : Attribute
    {
        public string ClientEditingClass { get; set; }
    }
}

namespace EPiServer.Shell.ObjectEditing.EditorDescriptors
{
    /// <summary>The descriptor edits values of TargetType whose editor hint is UIHint.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EditorDescriptorRegistrationAttribute : Attribute
    {
        public Type TargetType { get; set; }
        public string UIHint { get; set; }
    }

    public class EditorDescriptor
    {
        public string ClientEditingClass { get; set; }

        public virtual void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            metadata.ClientEditingClass = ClientEditingClass ?? metadata.ClientEditingClass;
        }
    }
}

namespace EPiServer.Shell.Services.Rest
{
    /// <summary>Makes the controller the REST store of that name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RestStoreAttribute : Attribute
    {
        public RestStoreAttribute(string storeName)
        {
            StoreName = storeName;
        }

        public string StoreName { get; private set; }
    }

    /// <summary>The data as JSON.</summary>
    public class RestResult : ActionResult
    {
        public object Data { get; set; }

        public override void ExecuteResult(ControllerContext context)
        {
            context.HttpContext.Response.ContentType = "application/json";
            context.HttpContext.Response.Write(new JavaScriptSerializer().Serialize(Data));
        }
    }

    public abstract class RestControllerBase : Controller
    {
        protected override void Initialize(RequestContext requestContext)
        {
            base.Initialize(requestContext);
            RouteData.Values["action"] = requestContext.HttpContext.Request.HttpMethod;
        }

        protected RestResult Rest(object data)
        {
            return new RestResult { Data = data };
        }
    }

    /// <summary>Routes ~/ui/stores/{store name}/ to the [RestStore] controllers of the site's assemblies.</summary>
    public class RestStoreModule : IHttpModule
    {
        private static readonly object RouteLock = new object();
        private static bool _routed;

        public void Init(HttpApplication application)
        {
            lock (RouteLock)
            {
                if (_routed)
                    return;
                _routed = true;
                RouteTable.Routes.Add(new Route("ui/stores/{controller}/{id}", new RouteValueDictionary { { "id", "" } }, new MvcRouteHandler()));
                ControllerBuilder.Current.SetControllerFactory(new StoreFactory());
            }
        }

        public void Dispose()
        {
        }

        private class StoreFactory : DefaultControllerFactory
        {
            protected override Type GetControllerType(RequestContext requestContext, string controllerName)
            {
                return BuildManager.GetReferencedAssemblies().Cast<Assembly>().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                    .FirstOrDefault(t => t.GetCustomAttributes(typeof(RestStoreAttribute), false).Cast<RestStoreAttribute>().Any(s => s.StoreName == controllerName));
            }
        }
    }
}
