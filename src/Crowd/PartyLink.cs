using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace HighSeatPlus.Crowd;

// Asks the Party mod whether two players are in the same party, so party members are never the
// ones drawn simply. Found by name and signature at run time: an absent or renamed party mod is
// simply not asked.
internal static class PartyLink
{
    private const string Guid = "com.Party";
    private const string TypeName = "Party.Api.PartyApi";
    private const string MethodName = "AreInSameParty";

    /// <summary>
    /// This is set before Find, so the lookup is tried only once, even if Find throws.
    /// </summary>
    private static bool _bound;
    private static Func<long, long, bool> _sameParty;

    public static bool SameParty(long a, long b)
    {
        // An id of 0 means unknown, and an unknown player is treated as outside any party.
        if (a == 0L || b == 0L || !Bind())
        {
            return false;
        }
        try
        {
            return _sameParty(a, b);
        }
        catch (Exception error)
        {
            // With the delegate cleared and _bound still true, Bind answers false from now on, so
            // the API is never called again.
            _sameParty = null;
            HighSeatPlus.Log.LogWarning("Party's API failed; far party members are now drawn like everyone else: " + error.Message);
            return false;
        }
    }

    private static bool Bind()
    {
        if (!_bound)
        {
            _bound = true;
            _sameParty = Find();
        }
        return _sameParty != null;
    }

    private static Func<long, long, bool> Find()
    {
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
        {
            return null;
        }
        // The method must be public and static, take (long, long) and return bool. Anything else
        // leaves the link unbound.
        MethodInfo method = info.Instance.GetType().Assembly.GetType(TypeName)
            ?.GetMethod(MethodName, BindingFlags.Static | BindingFlags.Public, null,
                new[] { typeof(long), typeof(long) }, null);
        if (method == null || method.ReturnType != typeof(bool))
        {
            return null;
        }
        return (Func<long, long, bool>)Delegate.CreateDelegate(typeof(Func<long, long, bool>), method);
    }
}
