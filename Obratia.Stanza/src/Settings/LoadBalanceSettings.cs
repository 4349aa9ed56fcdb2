/*
 * Says whether load balancing is on, whether this instance is the main node or a worker, and which
 * nodes take part; Default() builds a fresh instance each call so the node lists are never shared.
 */
using System;
using System.Collections.Generic;

namespace Obratia.Stanza.Settings;

public class LoadBalanceSettings
{
    /// <summary>
    /// Create a default instance. The default isn't global to avoid the state being shared.
    /// </summary>
    public static LoadBalanceSettings Default() => new LoadBalanceSettings();

    public bool Enabled { get; set; }
    public RoleType Role { get; set; }
    public string RedirectUri { get; set; }
    public List<Node> WorkersNodes { get; set; } = new List<Node>();
    public Node MainNode { get; set; } = new Node("mainnode", 7000, @"http://mainnode:7000/");

    public enum RoleType
    {
        Main,
        Worker,
    }

    public record Node
    {
        public Node() { }

        public Node(string host, int port, string redirectUri) : this()
        {
            Host = host;
            Port = port;
            RedirectUri = redirectUri;
        }

        /// <summary>
        /// Every Node gets a new Id, and record equality includes it, so two nodes with the same
        /// host and port but different Ids are unequal.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Host { get; set; }
        public int Port { get; set; } = 7000;
        public string RedirectUri { get; set; }
    }
}
