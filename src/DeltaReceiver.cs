using System;
using HarmonyLib;

namespace HighSeatPlus
{
    /// <summary>
    /// Hooks that start delta mode when a client connects to its server, and keep the held copies
    /// in step with the game's objects.
    /// </summary>
    internal static class DeltaLink
    {
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class Opened
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                try
                {
                    // Only a client does this, and only for the server peer.
                    if (!__instance.IsServer() && peer != null && peer.m_server && peer.m_rpc != null)
                    {
                        // Copies from an earlier connection belong to another session, so they are
                        // dropped before any delta is checked against them.
                        HeldCopies.Clear();
                        DeltaClientStats.Reset();
                        DeltaReceiver.Listen(peer);
                    }
                }
                catch (Exception e)
                {
                    HighSeatPlus.Log.LogWarning("smaller world updates are off for this connection: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class Destroyed
        {
            /// <summary>
            /// A destroyed object stops being held, so a later delta for its id is asked for again
            /// as a whole object.
            /// </summary>
            private static void Postfix(ZDOID uid) { HeldCopies.Forget(uid); }
        }

        [HarmonyPatch(typeof(ZDOMan), "ShutDown")]
        private static class Closed
        {
            private static void Postfix() { HeldCopies.Clear(); }
        }
    }

    /// <summary>
    /// Reads the packages the server sends in delta mode, before the game reads
    /// them, and leaves one that is plain world data for the game.
    /// </summary>
    internal static class DeltaReceiver
    {
        private static bool _gaveUp;
        /// <summary>
        /// Listen does not reset this, so the full error is logged once per process, not once per
        /// connection.
        /// </summary>
        private static bool _gameFailed;

        public static void Listen(ZNetPeer server)
        {
            _gaveUp = false;
            // The handler is registered before the server is asked for deltas, so the first
            // package has somewhere to go.
            server.m_rpc.Register<ZPackage>("HighSeat_ZDODeltas", Received);
            // 1 turns delta mode on; GiveUp sends 0 to turn it off.
            server.m_rpc.Invoke("HighSeatPlus_Deltas", 1);
        }

        private static void Received(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                ZDOMan man = ZDOMan.instance;
                if (man != null && ZNet.instance != null && !ZNet.instance.IsServer())
                    Take(man, rpc, pkg);
            }
            catch (Exception e)
            {
                GiveUp(rpc, e.Message);
            }
            finally
            {
                // The shared buffers are emptied after every package, whether it was read or not,
                // so nothing carries into the next one.
                PackageConvert.Clear();
            }
        }

        private static void Take(ZDOMan man, ZRpc rpc, ZPackage pkg)
        {
            // Whatever the conversion cannot settle as whole data and checked copies is
            // sent again as whole objects on a fresh copy request.
            if (!PackageConvert.Convert(man, pkg))
            {
                GiveUp(rpc, "a delta package could not be read");
                return;
            }
            Apply(man, rpc);
            AskAgain(rpc);
        }

        private static void Apply(ZDOMan man, ZRpc rpc)
        {
            // Writing left the position at the end, and the game must read from the start.
            PackageConvert.Game.SetPos(0);
            try
            {
                man.RPC_ZDOData(rpc, PackageConvert.Game);
            }
            catch (Exception e)
            {
                GameFailed(rpc, e);
                return;
            }
            // The game applied it through its own code, so it is exactly what the
            // server now holds by whole objects.
            foreach (HeldCopies.Expect expect in PackageConvert.Expected)
                HeldCopies.Settle(expect);
            // Expected holds one entry per record given to the game. Example: 5 expected with 3
            // deltas counts as 2 whole.
            DeltaClientStats.Received(PackageConvert.Deltas,
                PackageConvert.Expected.Count - PackageConvert.Deltas);
        }

        private static void GameFailed(ZRpc rpc, Exception e)
        {
            // Which objects the failed part changed is not known, so they all stop
            // being held, so a check is never answered against a value that is not
            // what the server has.
            foreach (HeldCopies.Expect expect in PackageConvert.Expected)
                HeldCopies.Forget(expect.Id);
            if (!_gameFailed)
            {
                _gameFailed = true;
                HighSeatPlus.Log.LogWarning("the game's own handling of world data failed on a delta package (logged once): " + e);
            }
            GiveUp(rpc, "the game's own handling of a package failed");
        }

        private static void AskAgain(ZRpc rpc)
        {
            if (PackageConvert.Asks.Count == 0)
                return;
            ZPackage pkg = new ZPackage();
            pkg.Write(PackageConvert.Asks.Count);
            foreach (ZDOID id in PackageConvert.Asks)
                pkg.Write(id);
            rpc.Invoke("HighSeatPlus_FullCopy", pkg);
            DeltaClientStats.CountAsked(PackageConvert.Asks.Count);
        }

        private static void GiveUp(ZRpc rpc, string why)
        {
            // Only the first failure on a connection logs and tells the server. Listen clears the
            // flag.
            if (_gaveUp)
                return;
            _gaveUp = true;
            DeltaClientStats.GaveUp = true;
            HighSeatPlus.Log.LogWarning("smaller world updates are off for this connection (" + why + "); the server sends whole objects");
            // A failed send is swallowed, so giving up never throws.
            try { rpc.Invoke("HighSeatPlus_Deltas", 0); }
            catch (Exception) { }
        }
    }
}
