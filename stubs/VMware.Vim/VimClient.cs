// Stand-in for VMware's vSphere client library (see README.md): the client talks to the in-memory
// vCenter of Inventory.cs instead of a server on the network.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace VMware.Vim
{
    public class VimService
    {
        public int Timeout { get; set; }
    }

    public class VimClient
    {
        private Inventory server;
        private UserSession session;

        public ServiceContent ServiceContent { get; private set; }

        public int ServiceTimeout { get; set; }

        public VimService VimService { get; } = new VimService();

        /// <summary>The server that this client is logged in to.</summary>
        internal Inventory Server
        {
            get { return session != null ? server : throw new InvalidOperationException("The session is not authenticated."); }
        }

        public void Connect(string serviceUrl, CommunicationProtocol protocol, ushort port)
        {
            server = Inventory.Find(serviceUrl);
            session = null;
            ServiceContent = new ServiceContent { About = new AboutInfo { LicenseProductName = server.Product } };
        }

        public UserSession Login(string username, string password)
        {
            session = server.Users.Any(u => u.User == username && u.Password == password) ? new UserSession() : null;
            return session;
        }

        /// <summary>The views of the given type, or null when none matches; a filter value is a
        /// regular expression on that property.</summary>
        public IList<EntityViewBase> FindEntityViews(Type viewType, ManagedObjectReference beginEntity,
            NameValueCollection filter, string[] properties)
        {
            var views = Server.FindViews(this, viewType, filter?["name"]);
            return views.Count == 0 ? null : views;
        }

        public ViewBase GetView(ManagedObjectReference moRef, string[] properties)
        {
            return Server.GetView(this, moRef);
        }
    }
}
