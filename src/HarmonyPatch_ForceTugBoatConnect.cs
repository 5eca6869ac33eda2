/*
 * Prefix on ClientManager.StartConnection(): when the forced connection is on, it points the
 * Multipass client transport at requestedIp and UDPPort, then starts the Tugboat component
 * directly and returns its result instead of running the original.
 */
using HarmonyLib;
using System;
using FishNet;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.Tugboat;
using ScheduleDedicatedServerClientMod;

namespace ScheduleDedicatedServerClientMod.Repeat2;

[HarmonyPatch(typeof(FishNet.Managing.Client.ClientManager))]
[HarmonyPatch(nameof(FishNet.Managing.Client.ClientManager.StartConnection))]
[HarmonyPatch(new Type[]{})]
static class HarmonyPatch_ForceTugBoatConnect
{
    static bool Prefix(FishNet.Managing.Client.ClientManager __instance, ref bool __result)
    {
        if (ServerManager.ForceTugboatConnect)
        {
            var transport = InstanceFinder.NetworkManager.TransportManager.Transport as Multipass;
            transport.ClientTransport.SetServerBindAddress(ServerManager.requestedIp, FishNet.Transporting.IPAddressType.IPv4);
            transport.ClientTransport.SetClientAddress(ServerManager.requestedIp);
            transport.ClientTransport.SetPort((ushort)ServerManager.UDPPort);
            // False is passed as the server argument, so only a client connection is started.
            __result = transport.GetComponent<Tugboat>().StartConnection(false);
            return false;
        }
        return true;
    }
}
