// Part of a plain stand-in for the Revit API (host program, not rebuilt), used to build and test the add-in without Revit.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.DirectContext3D;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        internal ExternalServiceId() { }
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static ExternalServiceId DirectContext3DService { get; } = new ExternalServiceId();
        }
    }

    public abstract class ExternalService
    {
        internal ExternalService() { }
    }

    /// <summary>Keeps the registered servers and the ids of the active ones.</summary>
    public class MultiServerService : ExternalService
    {
        readonly Dictionary<Guid, IDirectContext3DServer> servers = new Dictionary<Guid, IDirectContext3DServer>();
        readonly List<Guid> registered = new List<Guid>();
        List<Guid> active = new List<Guid>();

        internal MultiServerService() { }

        /// <summary>Throws when a server with the same id is already registered.</summary>
        public void AddServer(IDirectContext3DServer server)
        {
            Guid id = server.GetServerId();
            if (servers.ContainsKey(id)) throw new InvalidOperationException("A server with this id is already registered.");
            servers[id] = server;
            registered.Add(id);
        }

        public void RemoveServer(Guid serverId)
        {
            servers.Remove(serverId);
            registered.Remove(serverId);
            active.Remove(serverId);
        }

        /// <summary>The registered server with this id, or null (for tests).</summary>
        public IDirectContext3DServer GetServer(Guid serverId) => servers.TryGetValue(serverId, out var s) ? s : null;

        public IList<Guid> GetRegisteredServerIds() => new List<Guid>(registered);
        public IList<Guid> GetActiveServerIds() => new List<Guid>(active);
        public void SetActiveServers(IList<Guid> serverIds) => active = new List<Guid>(serverIds);
    }

    public static class ExternalServiceRegistry
    {
        static readonly MultiServerService directContext3D = new MultiServerService();

        /// <summary>The one DirectContext3D service; null for any other id.</summary>
        public static ExternalService GetService(ExternalServiceId serviceId) =>
            serviceId == ExternalServices.BuiltInExternalServices.DirectContext3DService ? directContext3D : null;
    }
}
