/*
 * Turns a downloaded subscription profile, UTF-8 YAML, into a narrowed proxy-core configuration.
 * Parse checks size and YAML shape, filters the proxy entries, and builds two things: the
 * ProxyNode list callers see and the proxy dictionaries written for the core. Alongside these it
 * keeps maps from node ids to renamed core names and to untouched copies of nodes whose server
 * host was replaced. Rules and optional host pins are read from the same document and reduced to
 * an allowed subset. Configuration then serializes everything with one GLOBAL select group, adding
 * DNS and TUN sections when a tunnel device is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace CalroTor.Core.Connection;

public sealed class MihomoProfile
{
    /// <summary>
    /// The second argument makes malformed UTF-8 throw DecoderFallbackException, which Parse turns
    /// into the generic profile error; the first suppresses a byte-order mark on output.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private const string InvalidProfile = "Could not read the node profile. Refresh it and try again.";
    private const string NoNodes = "There are no available nodes. Check the subscription status.";
    /// <summary>
    /// Compared against the lowercased type, so "VMess" is accepted; entries of any other type are
    /// skipped.
    /// </summary>
    private static readonly HashSet<string> Protocols = new(["ss", "ssr", "vmess", "vless", "trojan", "hysteria", "hysteria2", "tuic", "anytls", "wireguard", "socks5", "http"], StringComparer.Ordinal);
    /// <summary>
    /// Names the core uses for built-in targets; a proxy named like one of these, in any casing, is
    /// skipped so it cannot shadow them.
    /// </summary>
    private static readonly HashSet<string> ReservedNames = new(["GLOBAL", "DIRECT", "REJECT", "REJECT-DROP", "PASS", "COMPATIBLE"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Compared against the upper-cased first field of a rule; rules of other kinds are dropped,
    /// apart from a two-field MATCH.
    /// </summary>
    private static readonly HashSet<string> RuleKinds = new(["DOMAIN", "DOMAIN-SUFFIX", "DOMAIN-KEYWORD", "IP-CIDR", "IP-CIDR6", "SRC-IP-CIDR", "SRC-PORT", "DST-PORT", "NETWORK"], StringComparer.Ordinal);
    /// <summary>
    /// Copied ahead of any subscription rule so loopback, private and link-local traffic and .local
    /// names go DIRECT; no-resolve keeps IP rules from forcing a DNS lookup.
    /// </summary>
    private static readonly string[] LocalRules =
    [
        "DOMAIN,localhost,DIRECT", "DOMAIN-SUFFIX,local,DIRECT", "IP-CIDR,127.0.0.0/8,DIRECT,no-resolve",
        "IP-CIDR,10.0.0.0/8,DIRECT,no-resolve", "IP-CIDR,172.16.0.0/12,DIRECT,no-resolve",
        "IP-CIDR,192.168.0.0/16,DIRECT,no-resolve", "IP-CIDR,169.254.0.0/16,DIRECT,no-resolve",
        "IP-CIDR6,::1/128,DIRECT,no-resolve", "IP-CIDR6,fc00::/7,DIRECT,no-resolve", "IP-CIDR6,fe80::/10,DIRECT,no-resolve"
    ];
    /// <summary>
    /// Written as the core's proxies list in subscription order, with each replaced node followed
    /// directly by its original copy.
    /// </summary>
    private readonly List<Dictionary<string, object>> proxies;
    private readonly List<string> rules;
    private readonly Dictionary<string, string[]> pinnedHosts;
    /// <summary>
    /// Holds only ids whose core name differs, which lets CoreName fall back to the id itself.
    /// </summary>
    private readonly Dictionary<string, string> coreNodeNames;
    /// <summary>
    /// Maps a node id to the generated name of the untouched copy kept when its server host was
    /// replaced.
    /// </summary>
    private readonly Dictionary<string, string> originals;

    public IReadOnlyList<ProxyNode> Nodes { get; }
    private MihomoProfile(List<ProxyNode> nodes, List<Dictionary<string, object>> proxies, List<string> rules, Dictionary<string, string[]> pinnedHosts, Dictionary<string, string> coreNodeNames, Dictionary<string, string> originals)
    {
        Nodes = nodes.AsReadOnly();
        this.proxies = proxies;
        this.rules = rules;
        this.pinnedHosts = pinnedHosts;
        this.coreNodeNames = coreNodeNames;
        this.originals = originals;
    }

    public static MihomoProfile Parse(byte[] subscription, bool showShadowsocks = true, IReadOnlySet<string>? hiddenNodeIds = null, IReadOnlyDictionary<string, string>? replacements = null, bool useSubscriptionHosts = false)
    {
        // 2_097_152 bytes is 2 MiB, checked before any decoding work.
        if (subscription.Length > 2_097_152) throw new InvalidDataException(InvalidProfile);
        YamlMappingNode root;
        try
        {
            var text = StrictUtf8.GetString(subscription);
            if (text.StartsWith('\uFEFF')) text = text[1..];
            // Runs before Load so aliases, deep nesting and oversized input are refused before the
            // representation model is built.
            ValidateYaml(text);
            var yaml = new YamlStream();
            yaml.Load(new StringReader(text));
            // A stream with several documents, or whose root is a sequence or scalar, is treated
            // as unreadable.
            if (yaml.Documents.Count != 1 || yaml.Documents[0].RootNode is not YamlMappingNode mapping) throw new InvalidDataException(InvalidProfile);
            root = mapping;
        }
        catch (Exception ex) when (ex is YamlException or DecoderFallbackException) { throw new InvalidDataException(InvalidProfile); }

        // A missing or non-sequence proxies key, or more than 2,000 entries, is reported as having
        // no nodes.
        if (Get(root, "proxies") is not YamlSequenceNode proxyList || proxyList.Children.Count > 2_000) throw new InvalidDataException(NoNodes);
        var nodes = new List<ProxyNode>();
        var proxies = new List<Dictionary<string, object>>();
        var coreNodeNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var originals = new Dictionary<string, string>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Collects every name up front, including entries later skipped, so names from ReserveName
        // never match anything in the subscription.
        var occupied = proxyList.Children.OfType<YamlMappingNode>().Select(entry => Text(Get(entry, "name"))).OfType<string>().ToHashSet(StringComparer.Ordinal);

        foreach (var entry in proxyList.Children.OfType<YamlMappingNode>())
        {
            var name = Text(Get(entry, "name"));
            var type = Text(Get(entry, "type"))?.ToLowerInvariant();
            var server = Text(Get(entry, "server"));
            // The first entry with a given name wins and later duplicates are skipped.
            // NumberStyles.None rejects signs and whitespace, so "+443" and " 443" fail.
            // ConvertNode runs last and throws for an empty, non-scalar or repeated key, which aborts the
            // whole parse rather than skipping the entry.
            if (string.IsNullOrWhiteSpace(name) || Encoding.UTF8.GetByteCount(name) > 512 || name.Any(char.IsControl) || ReservedNames.Contains(name) || names.Contains(name) || (hiddenNodeIds?.Contains(name) ?? false) ||
                type is null || !Protocols.Contains(type) || (!showShadowsocks && type == "ss") ||
                string.IsNullOrEmpty(server) || Encoding.UTF8.GetByteCount(server) > 253 || server.Any(char.IsWhiteSpace) ||
                !int.TryParse(Text(Get(entry, "port")), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535 ||
                ConvertNode(entry) is not Dictionary<string, object> proxy) continue;
            // Removed before any copy is made, so neither the replaced node nor its original copy
            // carries these keys.
            foreach (var field in new[] { "dialer-proxy", "interface-name", "routing-mark", "ip-version", "client-cert", "client-key", "certificate", "private-key-path" })
                proxy.Remove(field);
            // Added only after every check passes, so a rejected entry does not block a later
            // valid entry with the same name.
            names.Add(name);
            // Names the core cannot use are replaced by a generated one, which must not in turn
            // collide with a name that already exists.
            var coreName = name.Contains('%') || name is "." or ".." ? ReserveName("calrotor-node", occupied) : name;
            // Overwrites the converted values with the checked ones; the port becomes an int
            // rather than the long ConvertScalar produces.
            proxy["name"] = coreName; proxy["type"] = type; proxy["port"] = port; proxy["server"] = server;
            // For example, "50%off" is sent to the core as "calrotor-node-" plus 32 hex digits
            // while its id stays "50%off".
            if (name != coreName) coreNodeNames[name] = coreName;
            var host = NormalizeHost(server);
            var replaced = false;
            // Replacements are keyed by the normalized host, so "Example.COM." finds an entry for
            // "example.com".
            if (host != null && replacements?.TryGetValue(host, out var replacement) is true)
            {
                var replacementHost = NormalizeHost(replacement);
                if (replacementHost != null && replacementHost != host)
                {
                    var originalName = ReserveName("calrotor-original", occupied);
                    // Copied before ReplaceHost changes proxy, so the copy keeps the original
                    // server; nested options are shared, but ReplaceHost swaps in copies of the
                    // ones it edits.
                    var originalProxy = new Dictionary<string, object>(proxy, StringComparer.Ordinal) { ["name"] = originalName };
                    originals[name] = originalName;
                    proxy = ReplaceHost(proxy, host, replacementHost);
                    proxies.Add(proxy);
                    proxies.Add(originalProxy);
                    replaced = true;
                }
            }
            if (!replaced) proxies.Add(proxy);
            // Items of the tags sequence plus the tag, country and region scalars; non-scalar
            // items and empty values are dropped.
            var tags = Sequence(Get(entry, "tags")).Select(Text).OfType<string>().ToList();
            tags.AddRange((new[] { "tag", "country", "region" }).Select(key => Text(Get(entry, key))).Where(tag => !string.IsNullOrEmpty(tag))!);
            nodes.Add(new ProxyNode(name, name, "", "", null, tags.AsReadOnly()));
        }

        if (nodes.Count == 0) throw new InvalidDataException(NoNodes);
        var rules = ReadRules(root);
        // Pins are computed after proxies is complete, so both replacement hosts and the hosts of
        // original copies can be pinned.
        var pinnedHosts = useSubscriptionHosts ? ReadHostPins(Get(root, "hosts"), proxies) : new Dictionary<string, string[]>(StringComparer.Ordinal);
        return new MihomoProfile(nodes, proxies, rules, pinnedHosts, coreNodeNames, originals);
    }

    internal string CoreName(string id) => coreNodeNames.GetValueOrDefault(id, id);
    /// <summary>
    /// Null when the node kept its own server host.
    /// </summary>
    internal string? OriginalName(string id) => originals.GetValueOrDefault(id);

    internal string Configuration(int port, int controllerPort, string secret, RouteMode mode, string? tunDevice = null)
    {
        // A tunnel routes all traffic, so it is only accepted together with global mode.
        if (tunDevice != null && mode != RouteMode.Global) throw new ArgumentException("The tunnel can only be prepared in Global mode.", nameof(mode));
        var configuration = new Dictionary<string, object>
        {
            ["mixed-port"] = port,
            ["allow-lan"] = false,
            ["bind-address"] = "127.0.0.1",
            ["external-controller"] = $"127.0.0.1:{controllerPort}",
            ["secret"] = secret,
            ["mode"] = mode == RouteMode.Global ? "global" : "rule",
            ["log-level"] = "silent",
            ["find-process-mode"] = "off",
            ["ipv6"] = true,
            ["profile"] = new Dictionary<string, bool> { ["store-selected"] = false, ["store-fake-ip"] = false },
            ["proxies"] = proxies,
            ["proxy-groups"] = new[]
            {
                new Dictionary<string, object>
                {
                    // Visible nodes in subscription order, then original copies sorted ordinally,
                    // so the same set of copies always lists in the same order.
                    ["name"] = "GLOBAL",
                    ["type"] = "select",
                    ["proxies"] = Nodes.Select(node => CoreName(node.Id)).Concat(originals.Values.Order(StringComparer.Ordinal)).ToArray()
                }
            },
            ["rules"] = rules
        };
        // The key is left out entirely when no pins were found.
        if (pinnedHosts.Count > 0) configuration["hosts"] = pinnedHosts;
        if (tunDevice != null)
        {
            // DNS-over-HTTPS endpoints given by IP address, so reaching them needs no prior name
            // lookup.
            var dohServers = new[] { "https://1.1.1.1/dns-query", "https://8.8.8.8/dns-query" };
            // The "#GLOBAL" suffix sends ordinary queries through the GLOBAL group, while proxy
            // server names may also use the system resolver.
            configuration["dns"] = new Dictionary<string, object>
            {
                ["enable"] = true,
                ["ipv6"] = true,
                ["enhanced-mode"] = "fake-ip",
                ["fake-ip-range"] = "198.19.0.1/16",
                ["fake-ip-range6"] = "fd70:7574:736b:7902::1/96",
                ["default-nameserver"] = dohServers,
                ["proxy-server-nameserver"] = new[] { "system" }.Concat(dohServers).ToArray(),
                ["nameserver"] = dohServers.Select(url => $"{url}#GLOBAL").ToArray()
            };
            configuration["tun"] = new Dictionary<string, object>
            {
                ["enable"] = false,
                ["device"] = tunDevice,
                ["stack"] = "system",
                ["auto-route"] = true,
                ["auto-detect-interface"] = true,
                ["strict-route"] = true,
                ["mtu"] = 1500,
                ["dns-hijack"] = new[] { "any:53", "tcp://any:53" },
                ["inet6-address"] = new[] { "fd70:7574:736b:7901::1/126" },
                ["route-address"] = WindowsTun.RoutePrefixes
            };
        }
        // Aliases are disabled because an original copy shares nested objects with its replaced
        // node; quoting keeps strings such as "true" or "443" from reading back as other types.
        return new SerializerBuilder().DisableAliases().WithQuotingNecessaryStrings(true).Build().Serialize(configuration);
    }

    private static void ValidateYaml(string content)
    {
        var parser = new Parser(new StringReader(content));
        var events = 0;
        var depth = 0;
        while (parser.MoveNext())
        {
            // Depth is checked before the current event adds to it, and stream and document starts
            // also count, so fewer than 24 collection levels fit. Any alias is refused, as is a
            // scalar over 16 KiB.
            if (++events > 125_000 || depth >= 24 || parser.Current is AnchorAlias || parser.Current is Scalar scalar && Encoding.UTF8.GetByteCount(scalar.Value) > 16_384) throw new InvalidDataException(InvalidProfile);
            depth += parser.Current?.NestingIncrease ?? 0;
        }
    }

    private static YamlNode? Get(YamlMappingNode mapping, string key) => mapping.Children.TryGetValue(new YamlScalarNode(key), out var value) ? value : null;
    /// <summary>
    /// Null for mappings and sequences, so a non-scalar name, type or server fails the checks in
    /// Parse.
    /// </summary>
    private static string? Text(YamlNode? node) => (node as YamlScalarNode)?.Value;
    private static IEnumerable<YamlNode> Sequence(YamlNode? node) => node is YamlSequenceNode sequence ? sequence.Children : [];

    /// <summary>
    /// Mappings become dictionaries, sequences arrays and scalars typed values; a null node or any
    /// other node kind throws.
    /// </summary>
    private static object? ConvertNode(YamlNode? node) => node switch
    {
        // Keys that differ only by tag, such as x and !!str x, meet here and are refused too.
        YamlMappingNode mapping => mapping.Children.Aggregate(new Dictionary<string, object?>(StringComparer.Ordinal), (result, pair) => result.TryAdd(pair.Key is YamlScalarNode { Value.Length: > 0 } key ? key.Value : throw new InvalidDataException(InvalidProfile), ConvertNode(pair.Value)) ? result : throw new InvalidDataException(InvalidProfile)),
        YamlSequenceNode sequence => sequence.Children.Select(ConvertNode).ToArray(),
        YamlScalarNode scalar => ConvertScalar(scalar),
        _ => throw new InvalidDataException(InvalidProfile)
    };

    /// <summary>
    /// Only plain scalars are typed: port: 443 becomes the long 443, while port: '443' stays the
    /// string "443".
    /// </summary>
    private static object? ConvertScalar(YamlScalarNode scalar)
    {
        var value = scalar.Value;
        if (value is null || scalar.Style != ScalarStyle.Plain) return value;
        // Empty, "~" and "null" in any casing become null.
        if (value is "" or "~" || value.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        if (bool.TryParse(value, out var boolean)) return boolean;
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return integer;
        // Only text with a dot or an e is tried as a double, so "1.5" becomes 1.5, "1e400" stays
        // text because it overflows to infinity, and "0x1F" stays text.
        return (value.Contains('.') || value.Contains('e', StringComparison.OrdinalIgnoreCase)) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : value;
    }

    private static string ReserveName(string prefix, HashSet<string> occupied)
    {
        string name;
        do
        {
            // The N format gives 32 hex digits with no dashes; Add both tests for a clash and
            // reserves the name.
            name = $"{prefix}-{Guid.NewGuid():N}";
        } while (!occupied.Add(name));
        return name;
    }

    /// <summary>
    /// Changes the given dictionary in place and returns the same instance.
    /// </summary>
    private static Dictionary<string, object> ReplaceHost(Dictionary<string, object> proxy, string original, string replacement)
    {
        proxy["server"] = replacement;
        var type = proxy["type"] as string;
        // The TLS name falls back to the original host, so certificate checks still expect the
        // node's old name after the address changes.
        var tlsName = proxy.GetValueOrDefault("servername") as string ?? proxy.GetValueOrDefault("server-name") as string ?? original;
        var tls = proxy.GetValueOrDefault("tls") is true || proxy.ContainsKey("reality-opts");
        // These protocols carry the name in sni; other TLS or reality nodes use servername. For
        // example, a vmess node with tls true and no servername gets its sni, or else the original
        // host.
        if (type is "trojan" or "anytls" or "hysteria" or "hysteria2" or "tuic" || (type == "http" && tls)) { if (string.IsNullOrEmpty(proxy.GetValueOrDefault("sni") as string)) proxy["sni"] = tlsName; }
        else if (tls && string.IsNullOrEmpty(proxy.GetValueOrDefault("servername") as string)) proxy["servername"] = proxy.GetValueOrDefault("sni") as string ?? tlsName;
        // The request must keep the node's own Host after its address changes. The options are copied
        // so the original node's settings stay untouched.
        switch ((proxy.GetValueOrDefault("network") as string)?.ToLowerInvariant())
        {
            case "ws":
                var ws = CopyOptions(proxy, "ws-opts");
                var headers = CopyOptions(ws, "headers");
                // Case-insensitive, so an existing "host" header is kept and no second Host is
                // added.
                if (!headers.Keys.Contains("Host", StringComparer.OrdinalIgnoreCase)) headers["Host"] = original;
                ws["headers"] = headers; proxy["ws-opts"] = ws;
                break;
            case "xhttp":
                var xhttp = CopyOptions(proxy, "xhttp-opts");
                if (string.IsNullOrEmpty(xhttp.GetValueOrDefault("host") as string)) xhttp["host"] = original;
                proxy["xhttp-opts"] = xhttp;
                break;
        }
        return proxy;
    }

    /// <summary>
    /// Shallow copy of a nested mapping, or a new empty one when the key is missing or is not a
    /// mapping.
    /// </summary>
    private static Dictionary<string, object> CopyOptions(Dictionary<string, object> source, string key) => source.GetValueOrDefault(key) is Dictionary<string, object> options ? new Dictionary<string, object>(options, StringComparer.Ordinal) : new Dictionary<string, object>(StringComparer.Ordinal);

    // The local rules come first. Only known rule kinds from the subscription are kept;
    // unknown directives are skipped.
    private static List<string> ReadRules(YamlMappingNode root)
    {
        // Only groups with exactly one scalar member become aliases, from the first 512 groups;
        // rules naming any other group end up at GLOBAL.
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in Sequence(Get(root, "proxy-groups")).OfType<YamlMappingNode>().Take(512))
        {
            if (Text(Get(group, "name")) is not { } groupName || Get(group, "proxies") is not YamlSequenceNode { Children.Count: 1 } groupTargets || Text(groupTargets.Children[0]) is not { } groupTarget) continue;
            aliases[groupName] = groupTarget;
        }
        var rules = new List<string>(LocalRules);
        // At most 12,000 entries are read; non-scalar entries are skipped.
        foreach (var rule in Sequence(Get(root, "rules")).Take(12_000).Select(Text).OfType<string>())
        {
            if (Encoding.UTF8.GetByteCount(rule) > 1024 || rule.Any(char.IsControl)) continue;
            // TrimEntries makes "DOMAIN, a.com , DIRECT" yield "DOMAIN", "a.com" and "DIRECT".
            var fields = rule.Split(',', StringSplitOptions.TrimEntries);
            var kind = fields[0].ToUpperInvariant();
            // A MATCH ends reading: later rules are ignored and the default MATCH,GLOBAL is not
            // added. If "Proxy" is a group whose only member is DIRECT, "MATCH,Proxy" becomes
            // "MATCH,DIRECT".
            if (kind == "MATCH" && fields.Length == 2 && fields[1].Length > 0) { rules.Add("MATCH," + ManagedTarget(fields[1], aliases)); return rules; }
            if (fields.Length is < 3 or > 4 || !RuleKinds.Contains(kind) || fields[1].Length == 0 || fields[2].Length == 0 || (fields.Length == 4 && !fields[3].Equals("no-resolve", StringComparison.OrdinalIgnoreCase))) continue;
            var options = fields.Length == 4 ? ",no-resolve" : "";
            // The kind is upper-cased but the value is kept as written:
            // "domain-suffix,Example.com,Auto" becomes "DOMAIN-SUFFIX,Example.com,GLOBAL".
            rules.Add($"{kind},{fields[1]},{ManagedTarget(fields[2], aliases)}{options}");
        }
        // Reached only when the subscription has no usable MATCH.
        rules.Add("MATCH,GLOBAL");
        return rules;
    }

    /// Follows single-member group aliases. Any target other than DIRECT, REJECT or REJECT-DROP
    /// becomes GLOBAL, because the subscription's proxy groups are not carried into the core.
    private static string ManagedTarget(string target, Dictionary<string, string> aliases)
    {
        // seen ends cycles: with a→b and b→a, starting at a visits a and b once each and stops at
        // a.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (aliases.TryGetValue(target, out var next) && seen.Add(target)) target = next;
        // Upper-casing lets "direct" or "Reject" count as built-in targets.
        var resolved = target.ToUpperInvariant();
        return resolved is "DIRECT" or "REJECT" or "REJECT-DROP" ? resolved : "GLOBAL";
    }

    /// Pins come only from the profile's own `hosts:` section. Keys that appear more than once are
    /// dropped. A value is either up to 16 IP addresses or a single domain that is followed to an
    /// address list, at most eight steps deep. Only the hosts of proxy servers are retained.
    private static Dictionary<string, string[]> ReadHostPins(YamlNode? section, List<Dictionary<string, object>> proxies)
    {
        var pinned = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // A missing section, or one with more than 2,048 keys, yields no pins.
        if (section is not YamlMappingNode mapping || mapping.Children.Count > 2_048) return pinned;
        var exact = new Dictionary<string, string[]>(StringComparer.Ordinal);
        var suffix = new Dictionary<string, string>(StringComparer.Ordinal);
        var discarded = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (keyNode, valueNode) in mapping.Children)
        {
            if (HostDomain(Text(keyNode)) is not { } key) continue;
            // discarded records every key seen so far; a repeat removes the earlier entry, and
            // each later repeat is skipped too. Keys are normalized first, so "Example.com" and
            // "example.com." count as the same key.
            if (!discarded.Add(key)) { exact.Remove(key); suffix.Remove(key); continue; }
            string?[] targets = valueNode is YamlSequenceNode sequence ? sequence.Children.Select(Text).Select(text => text?.Trim()).ToArray() : [Text(valueNode)?.Trim()];
            if (targets.Length is < 1 or > 16) continue;
            // Addresses are canonicalized and deduplicated, so "::0001" and "::1" give one entry
            // "::1".
            if (targets.All(text => text is { Length: <= 45 } && IsIpAddress(text))) exact[key] = targets.Select(text => IPAddress.Parse(text!).ToString()).Distinct(StringComparer.Ordinal).ToArray();
            else if (targets.Length == 1 && HostDomain(targets[0]) is { } replacement) suffix[key] = replacement;
        }
        // Domains of every proxy server, including both a replaced node and its original copy.
        foreach (var host in proxies.Select(proxy => HostDomain(proxy.GetValueOrDefault("server") as string)).OfType<string>().Distinct(StringComparer.Ordinal))
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var candidate = host;
            // Follows at most eight names, such as a.com → b.com → addresses; a cycle or a name
            // with no entry leaves the host unpinned.
            while (seen.Count < 8 && seen.Add(candidate))
            {
                if (exact.TryGetValue(candidate, out var endpoints)) { pinned[host] = endpoints; break; }
                if (!suffix.TryGetValue(candidate, out var next)) break;
                candidate = next;
            }
        }
        return pinned;
    }

    /// <summary>
    /// Addresses with a zone index such as "fe80::1%eth0" are not treated as IP addresses.
    /// </summary>
    private static bool IsIpAddress(string host) => !host.Contains('%') && IPAddress.TryParse(host, out _);

    private static string? HostDomain(string? raw)
    {
        if (raw == null) return null;
        var host = NormalizeHost(raw);
        // Requires a dot, so a single-label name or a bare IP address yields null.
        return host != null && host.Contains('.') && !IsIpAddress(host) ? host : null;
    }

    private static string? NormalizeHost(string raw)
    {
        // One trailing dot is removed, so "Example.COM." becomes "example.com".
        var host = raw.Trim().ToLowerInvariant();
        if (host.EndsWith('.')) host = host[..^1];
        if (host.Length is < 1 or > 253) return null;
        if (IsIpAddress(host)) return host;
        // Each label needs 1 to 63 ASCII letters, digits or hyphens, not starting or ending with a
        // hyphen, so underscores and non-ASCII names are rejected.
        return host.Split('.').All(label => label.Length is >= 1 and <= 63 && label[0] != '-' && label[^1] != '-' && label.All(character => char.IsAsciiLetterOrDigit(character) || character == '-')) ? host : null;
    }
}
