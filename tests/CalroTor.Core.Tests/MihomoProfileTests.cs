/*
 * Feeds subscription YAML to MihomoProfile.Parse and checks both the nodes it exposes and the core
 * configuration it writes, which Read parses back with YamlDotNet. Parse passes its filtering
 * options straight through. At walks a path of mapping keys and sequence indexes, and S, Strings
 * and Proxy pick out a scalar, a list of strings or a named proxy from the result. The tests cover
 * skipped entries, refused profiles, renaming, host replacement, rule rewriting, pinned hosts and
 * the fixed top-level settings.
 */
using System.Text;
using CalroTor.Core.Connection;
using YamlDotNet.RepresentationModel;

namespace CalroTor.Core.Tests;

public class MihomoProfileTests
{
    /// <summary>
    /// A valid node that survives every case, so a profile still has one usable node whatever entry
    /// is added after it.
    /// </summary>
    private const string Keep = "  - {name: keep, type: vmess, server: keep.example.com, port: 443}\n";

    private static MihomoProfile Parse(string yaml, bool showShadowsocks = true, IReadOnlySet<string>? hidden = null, IReadOnlyDictionary<string, string>? replacements = null, bool hosts = false)
        => MihomoProfile.Parse(Encoding.UTF8.GetBytes(yaml), showShadowsocks, hidden, replacements, hosts);

    // The configuration is read back as YAML, the way the core reads it.
    private static YamlMappingNode Read(MihomoProfile profile, RouteMode mode = RouteMode.Smart, string? tun = null)
    {
        var yaml = new YamlStream();
        // Mixed port 7890, controller port 9090 and the secret "true" are the values
        // WritesTheCoreConfiguration checks in the output.
        yaml.Load(new StringReader(profile.Configuration(7890, 9090, "true", mode, tun)));
        return (YamlMappingNode)yaml.Documents[0].RootNode;
    }

    private static YamlNode At(YamlNode node, params object[] path)
        => path.Aggregate(node, (current, step) => step is int index ? ((YamlSequenceNode)current)[index] : ((YamlMappingNode)current)[(string)step]);

    private static string S(YamlNode node, params object[] path) => ((YamlScalarNode)At(node, path)).Value!;
    private static string[] Strings(YamlNode node, params object[] path) => ((YamlSequenceNode)At(node, path)).Select(item => ((YamlScalarNode)item).Value!).ToArray();
    private static YamlMappingNode Proxy(YamlNode root, string name) => ((YamlSequenceNode)root["proxies"]).Cast<YamlMappingNode>().Single(proxy => S(proxy, "name") == name);

    /// <summary>
    /// Each case adds one entry after keep: a name starting reject-, a repeated name, a name with a
    /// tab, an unknown or missing type, a server that is empty or holds a space, port 0, a signed
    /// port, an empty name, or a bare string. Only keep remains each time.
    /// </summary>
    [Theory]
    [InlineData("{name: reject-drop, type: vmess, server: a.example.com, port: 443}")]
    [InlineData("{name: keep, type: trojan, server: second.example.com, port: 443}")]
    [InlineData("{name: \"a\\tb\", type: vmess, server: a.example.com, port: 443}")]
    [InlineData("{name: a, type: snell, server: a.example.com, port: 443}")]
    [InlineData("{name: a, server: a.example.com, port: 443}")]
    [InlineData("{name: a, type: vmess, server: 'a b.example.com', port: 443}")]
    [InlineData("{name: a, type: vmess, server: '', port: 443}")]
    [InlineData("{name: a, type: vmess, server: a.example.com, port: 0}")]
    [InlineData("{name: a, type: vmess, server: a.example.com, port: +443}")]
    [InlineData("{name: '', type: vmess, server: a.example.com, port: 443}")]
    [InlineData("just-a-string")]
    public void SkipsNodesOutOfPolicy(string entry)
    {
        var profile = Parse("proxies:\n" + Keep + "  - " + entry + "\n");
        Assert.Equal(["keep"], profile.Nodes.Select(node => node.Id));
        // The first of two equal names wins.
        Assert.Equal("keep.example.com", S(Proxy(Read(profile), "keep"), "server"));
    }

    [Fact]
    public void HidesShadowsocksAndHiddenIdsOnRequest()
    {
        // The type SS is given in capitals and is still treated as shadowsocks, which the false
        // flag then hides.
        const string yaml = "proxies:\n" + Keep + "  - {name: shadow, type: SS, server: s.example.com, port: 8388}\n  - {name: hidden, type: tuic, server: h.example.com, port: 443}\n";
        Assert.Equal(["keep", "shadow", "hidden"], Parse(yaml).Nodes.Select(node => node.Id));
        Assert.Equal(["keep"], Parse(yaml, false, new HashSet<string> { "hidden" }).Nodes.Select(node => node.Id));
        // The type is written lowercase for the core.
        Assert.Equal("ss", S(Proxy(Read(Parse(yaml)), "shadow"), "type"));
    }

    /// <summary>
    /// Each profile fails as unreadable: empty, a top-level sequence, an unclosed flow, two
    /// documents, an anchor and alias, a repeated proxies key, an empty key, or x written twice
    /// with !!str. An empty proxies list, or proxies given as a mapping, fails for having no nodes.
    /// </summary>
    [Theory]
    [InlineData("", "read")]
    [InlineData("- a\n- b\n", "read")]
    [InlineData("proxies: [\n", "read")]
    [InlineData("proxies: []\n---\nproxies: []\n", "read")]
    [InlineData("x: &a 1\ny: *a\nproxies:\n" + Keep, "read")]
    [InlineData("proxies:\n" + Keep + "proxies:\n" + Keep, "read")]
    [InlineData("proxies:\n  - {name: a, type: vmess, server: a.example.com, port: 443, '': 1}\n", "read")]
    [InlineData("proxies:\n  - {name: a, type: vmess, server: a.example.com, port: 443, ws-opts: {x: 1, !!str x: 2}}\n", "read")]
    [InlineData("proxies: []\n", "no available nodes")]
    [InlineData("proxies: {keep: 1}\n", "no available nodes")]
    public void RefusesProfilesItCannotUse(string yaml, string message)
        => Assert.Contains(message, Assert.Throws<InvalidDataException>(() => Parse(yaml)).Message);

    [Fact]
    public void RefusesProfilesPastItsLimits()
    {
        // 2,001 nodes, refused as the last case below.
        var nodes = string.Concat(Enumerable.Range(0, 2_001).Select(i => $"  - {{name: n{i}, type: vmess, server: a.example.com, port: 443}}\n"));
        // The cases are 2 MiB of zero bytes after a comment, the invalid UTF-8 pair 0xC3 0x28, 21
        // nested brackets, a 16,385-character scalar, a flow list of 125,000 items, and 2,001
        // nodes. Only the depth has a boundary tested here, since 20 levels are still read below.
        byte[][] refused =
        [
            [.. Encoding.UTF8.GetBytes("proxies:\n" + Keep + "#"), .. new byte[2_097_152]],
            [.. Encoding.UTF8.GetBytes("proxies:\n" + Keep + "x: '"), 0xC3, 0x28, (byte)'\''],
            Encoding.UTF8.GetBytes("proxies:\n" + Keep + "x: " + new string('[', 21) + new string(']', 21)),
            Encoding.UTF8.GetBytes("proxies:\n" + Keep + "x: " + new string('a', 16_385)),
            Encoding.UTF8.GetBytes("proxies:\n" + Keep + "x: [" + string.Join(',', Enumerable.Repeat('1', 125_000)) + "]"),
            Encoding.UTF8.GetBytes("proxies:\n" + nodes)
        ];
        foreach (var bytes in refused)
            Assert.Throws<InvalidDataException>(() => MihomoProfile.Parse(bytes));
        // One level less deep, and a leading byte order mark, are still read.
        Assert.Single(MihomoProfile.Parse([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("proxies:\n" + Keep + "x: " + new string('[', 20) + new string(']', 20))]).Nodes);
    }

    [Fact]
    public void RenamesNodesTheCoreCannotUse()
    {
        // The names "50% off" and "." are replaced for the core by calrotor-node- plus 32 hex
        // digits, distinct for each, while keep stays as it is. Node ids stay as written in the
        // subscription.
        var profile = Parse("proxies:\n  - {name: '50% off', type: vmess, server: a.example.com, port: 443, dialer-proxy: other, interface-name: eth0, password: '443', udp: 'true'}\n  - {name: '.', type: vmess, server: a.example.com, port: 443}\n" + Keep);
        Assert.Equal(["50% off", ".", "keep"], profile.Nodes.Select(node => node.Id));
        var renamed = profile.CoreName("50% off");
        Assert.Matches("^calrotor-node-[0-9a-f]{32}$", renamed);
        Assert.NotEqual(renamed, profile.CoreName("."));
        Assert.Equal("keep", profile.CoreName("keep"));
        var root = Read(profile);
        // The first proxy group, GLOBAL, lists the core names in subscription order.
        Assert.Equal([renamed, profile.CoreName("."), "keep"], Strings(root, "proxy-groups", 0, "proxies"));
        var proxy = Proxy(root, renamed);
        // Options the subscription may not set are dropped, and quoted strings stay strings.
        Assert.False(proxy.Children.ContainsKey("dialer-proxy") || proxy.Children.ContainsKey("interface-name"));
        Assert.NotEqual(YamlDotNet.Core.ScalarStyle.Plain, ((YamlScalarNode)proxy["password"]).Style);
        Assert.NotEqual(YamlDotNet.Core.ScalarStyle.Plain, ((YamlScalarNode)proxy["udp"]).Style);
        Assert.Equal(YamlDotNet.Core.ScalarStyle.Plain, ((YamlScalarNode)proxy["port"]).Style);
    }

    [Fact]
    public void ReplacesHostsAndKeepsTheOriginals()
    {
        // Hosts match after lowercasing and dropping a trailing dot, so Old.Example.com. is
        // replaced. Nodes get no original when the replacement comes to the same host (same) or is
        // refused for its underscore (bad).
        var profile = Parse("""
            proxies:
              - {name: ws, type: vmess, server: Old.Example.com., port: 443, tls: true, network: ws, ws-opts: {path: /p}}
              - {name: tr, type: trojan, server: old.example.com, port: 443, sni: own.example.com}
              - {name: xh, type: vless, server: old.example.com, port: 443, network: xhttp, reality-opts: {}}
              - {name: same, type: vmess, server: same.example.com, port: 443}
              - {name: bad, type: vmess, server: bad.example.com, port: 443}
            """, replacements: new Dictionary<string, string> { ["old.example.com"] = "New.Example.net", ["same.example.com"] = "same.example.com.", ["bad.example.com"] = "bad_host.example.com" });
        Assert.Null(profile.OriginalName("same"));
        Assert.Null(profile.OriginalName("bad"));
        var root = Read(profile);
        var originals = new[] { "ws", "tr", "xh" }.Select(id => profile.OriginalName(id)!).ToArray();
        Assert.All(originals, name => Assert.Matches("^calrotor-original-[0-9a-f]{32}$", name));
        // Nodes in subscription order, then the originals sorted.
        Assert.Equal(["ws", "tr", "xh", "same", "bad", .. originals.Order(StringComparer.Ordinal)], Strings(root, "proxy-groups", 0, "proxies"));
        // Each original follows its replaced node in the proxy list.
        Assert.Equal(["ws", originals[0], "tr", originals[1], "xh", originals[2], "same", "bad"], ((YamlSequenceNode)root["proxies"]).Select(proxy => S(proxy, "name")));

        var ws = Proxy(root, "ws");
        // The new server is lowercased to new.example.net. Servername and the ws Host header carry
        // the old host old.example.com, and the ws path /p is kept.
        Assert.Equal(["new.example.net", "old.example.com", "old.example.com", "/p"], [S(ws, "server"), S(ws, "servername"), S(ws, "ws-opts", "headers", "Host"), S(ws, "ws-opts", "path")]);
        var original = Proxy(root, originals[0]);
        Assert.Equal("Old.Example.com.", S(original, "server"));
        // The original copy keeps the raw server but gets no Host header and no servername.
        Assert.False(((YamlMappingNode)original["ws-opts"]).Children.ContainsKey("headers") || original.Children.ContainsKey("servername"));
        // Trojan's own sni is kept and not replaced by the old host.
        Assert.Equal("own.example.com", S(Proxy(root, "tr"), "sni"));
        Assert.Equal(["old.example.com", "old.example.com"], [S(Proxy(root, "xh"), "servername"), S(Proxy(root, "xh"), "xhttp-opts", "host")]);
        // Only the replaced node gets xhttp-opts; the original copy has none.
        Assert.False(Proxy(root, originals[2]).Children.ContainsKey("xhttp-opts"));
    }

    [Fact]
    public void KeepsKnownRulesAndCollapsesTheirTargets()
    {
        // Proxy leads through Auto to direct and so collapses to DIRECT. Many has two choices and
        // the Loop groups form a cycle, so both become GLOBAL. GEOIP, the rule with an extra
        // field, the rule with an empty value and the sequence entry are all dropped. Nothing
        // after MATCH is kept.
        var profile = Parse("proxies:\n" + Keep + """
            proxy-groups:
              - {name: Proxy, type: select, proxies: [Auto]}
              - {name: Auto, type: select, proxies: [direct]}
              - {name: Many, type: select, proxies: [keep, DIRECT]}
              - {name: Loop, type: select, proxies: [Loop2]}
              - {name: Loop2, type: select, proxies: [Loop]}
            rules:
              - DOMAIN-SUFFIX,google.com,Proxy
              - domain , a.example.com , Many
              - IP-CIDR,10.1.0.0/16,reject,NO-RESOLVE
              - DOMAIN,b.example.com,Loop
              - GEOIP,CN,DIRECT
              - DOMAIN,c.example.com,DIRECT,extra
              - DOMAIN,,DIRECT
              - [DOMAIN]
              - MATCH,Proxy
              - DOMAIN,after.example.com,DIRECT
            """);
        var rules = Strings(Read(profile), "rules");
        Assert.Equal("DOMAIN,localhost,DIRECT", rules[0]);
        // The first ten rules are the profile's own, starting with the localhost rule, and the
        // subscription's rules follow from index 10. Spaces are trimmed, reject becomes REJECT and
        // NO-RESOLVE becomes no-resolve.
        Assert.Equal(["DOMAIN-SUFFIX,google.com,DIRECT", "DOMAIN,a.example.com,GLOBAL", "IP-CIDR,10.1.0.0/16,REJECT,no-resolve", "DOMAIN,b.example.com,GLOBAL", "MATCH,DIRECT"], rules[10..]);
        // Without a MATCH rule everything else goes through GLOBAL.
        Assert.Equal(["MATCH,GLOBAL"], Strings(Read(Parse("proxies:\n" + Keep + "rules: [GEOIP,CN,DIRECT]\n")), "rules")[10..]);
    }

    [Fact]
    public void PinsProxyHostsFromTheSubscription()
    {
        var yaml = """
            proxies:
              - {name: a, type: vmess, server: a.example.com, port: 443}
              - {name: b, type: vmess, server: B.example.com., port: 443}
              - {name: c, type: vmess, server: c.example.com, port: 443}
              - {name: d, type: vmess, server: d.example.com, port: 443}
              - {name: e, type: vmess, server: e.example.com, port: 443}
              - {name: r, type: vmess, server: r.example.com, port: 443}
            hosts:
              a.example.com: 192.0.2.1
              b.example.com: ['2001:0db8::1', '2001:db8::1', 192.0.2.2]
              c.example.com: alias.example.org
              alias.example.org: [192.0.2.3]
              d.example.com: 192.0.2.4
              D.example.com.: 192.0.2.5
              e.example.com: f.example.com
              f.example.com: e.example.com
              r.example.com: 192.0.2.6
              s.example.com: 192.0.2.7
              other.example.com: 192.0.2.8
            """;
        // Without the hosts flag, no hosts section is written at all.
        Assert.False(Read(Parse(yaml)).Children.ContainsKey("hosts"));
        // r.example.com is replaced by s.example.com, so both hosts appear. Keys follow node
        // order, with the replacement s placed before r.
        var hosts = (YamlMappingNode)Read(Parse(yaml, replacements: new Dictionary<string, string> { ["r.example.com"] = "s.example.com" }, hosts: true))["hosts"];
        Assert.Equal(["a.example.com", "b.example.com", "c.example.com", "s.example.com", "r.example.com"], hosts.Children.Keys.Select(key => ((YamlScalarNode)key).Value));
        Assert.Equal(["192.0.2.1"], Strings(hosts, "a.example.com"));
        // 2001:0db8::1 and 2001:db8::1 are the same address, so only one copy remains, next to the
        // IPv4 one.
        Assert.Equal(["2001:db8::1", "192.0.2.2"], Strings(hosts, "b.example.com"));
        // c's alias is followed to the alias's own address. d, with two conflicting entries once
        // normalized, is dropped, as are e and f, which point at each other. other.example.com is
        // not a proxy server and is left out.
        Assert.Equal(["192.0.2.3"], Strings(hosts, "c.example.com"));
        Assert.Equal(["192.0.2.7"], Strings(hosts, "s.example.com"));
    }

    [Theory]
    [InlineData(RouteMode.Smart, null, "rule")]
    [InlineData(RouteMode.Global, "CalroTor", "global")]
    public void WritesTheCoreConfiguration(RouteMode mode, string? tun, string written)
    {
        var profile = Parse("proxies:\n" + Keep);
        var root = Read(profile, mode, tun);
        Assert.Equal(["7890", "false", "127.0.0.1", "127.0.0.1:9090", "true", written], new[] { "mixed-port", "allow-lan", "bind-address", "external-controller", "secret", "mode" }.Select(key => S(root, key)));
        // The secret "true" must stay a string.
        Assert.NotEqual(YamlDotNet.Core.ScalarStyle.Plain, ((YamlScalarNode)root["secret"]).Style);
        Assert.Equal(["GLOBAL", "select"], [S(root, "proxy-groups", 0, "name"), S(root, "proxy-groups", 0, "type")]);
        // The tun and dns sections appear only when a device name is given.
        Assert.Equal(tun != null, root.Children.ContainsKey("tun"));
        Assert.Equal(tun != null, root.Children.ContainsKey("dns"));
        if (tun == null)
            return;
        Assert.Equal([tun, "false"], [S(root, "tun", "device"), S(root, "tun", "enable")]);
        Assert.Equal(WindowsTun.RoutePrefixes, Strings(root, "tun", "route-address"));
        Assert.All(Strings(root, "dns", "nameserver"), server => Assert.EndsWith("#GLOBAL", server));
        // The same profile throws ArgumentException when given the secret "s" together with a tun
        // device.
        Assert.Throws<ArgumentException>(() => profile.Configuration(7890, 9090, "s", RouteMode.Smart, tun));
    }
}
