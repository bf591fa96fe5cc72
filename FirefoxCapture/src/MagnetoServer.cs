using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace MagnetoWebSockets
    {
    /// <summary>
    /// WebSocket server on the loopback address. Each connection calls the action it was made with
    /// when it opens, and the server keeps it for the requests while it stays open.
    /// </summary>
    public class MagnetoServer<T> : IDisposable where T : WebSocketBehavior
        {
        /// <summary>
        /// The subject of the server certificate that the product installs for wss.
        /// </summary>
        public const string SERVERCERTIFICATESUBJECT = "localhost";

        readonly WebSocketServer server;
        readonly List<T> connections = new List<T>();

        public MagnetoServer(bool useSSL, int port, string path, Func<Action<T>, T> createConnection)
            {
            this.server = new WebSocketServer(IPAddress.Loopback, port, useSSL);
            this.server.AddWebSocketService<T>(path, () => createConnection(this.AddConnection));
            }

        void AddConnection(T connection)
            {
            lock (this.connections)
                {
                this.connections.RemoveAll(known => known.State == WebSocketState.Closed);
                this.connections.Add(connection);
                }
            }

        /// <summary>
        /// The connections that are open now, oldest first.
        /// </summary>
        public IList<T> Connections
            {
            get
                {
                lock (this.connections)
                    {
                    return this.connections.Where(connection => connection.State == WebSocketState.Open).ToList();
                    }
                }
            }

        /// <summary>
        /// A port that cannot be listened on throws the SocketException.
        /// </summary>
        public void Start()
            {
            if (this.server.IsSecure)
                {
                this.server.SslConfiguration.ServerCertificate = FindServerCertificate();
                }
            try
                {
                this.server.Start();
                }
            catch (InvalidOperationException e) when (e.InnerException is System.Net.Sockets.SocketException)
                {
                throw e.InnerException;
                }
            }

        static X509Certificate2 FindServerCertificate()
            {
            foreach (StoreLocation location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
                {
                X509Store store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                try
                    {
                    X509Certificate2 certificate = store.Certificates.Find(X509FindType.FindBySubjectName, SERVERCERTIFICATESUBJECT, false).Cast<X509Certificate2>().FirstOrDefault(candidate => candidate.HasPrivateKey);
                    if (certificate != null)
                        {
                        return certificate;
                        }
                    }
                finally
                    {
                    store.Close();
                    }
                }
            return null;
            }

        public void Dispose()
            {
            if (this.server.IsListening)
                {
                this.server.Stop();
                }
            }
        }
    }
