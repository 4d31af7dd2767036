/*
 * Starts the Web API by mapping attribute routes and replacing controller creation, so every
 * controller is built by hand. Register is public and static, which lets the tests build the same
 * in-memory configuration.
 */
namespace PnP.BLL
{
    using System;
    using System.Net.Http;
    using System.Web.Http;
    using System.Web.Http.Controllers;
    using System.Web.Http.Dispatcher;
    using Meldevia365.BLL.Factories;

    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(Register);
        }

        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
            config.Services.Replace(typeof(IHttpControllerActivator), new ControllerActivator());
        }

        private class ControllerActivator : IHttpControllerActivator
        {
            public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
            {
                // The requested controllerType is ignored, so each request gets a new
                // PnPProvisioningController with its own manager and context factory.
                return new PnPProvisioningController(new PnPProvisioningManager(new SharepointContextFactory()));
            }
        }
    }
}
