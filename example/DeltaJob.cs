using System;
using UnityEngine;

namespace HighSeatPlus.Example;

public static class DeltaJob
{
    // The client connects to the server stand-in, which sends its objects, then what changed.
    public static void Run()
    {
        DeltaServer server = Host.ConnectServer();
        Vector3 at = new(300f, 0f, 300f);
        ZDO moving = server.Add(at, Host.ServerId, Host.ObjectData(Host.Floor, "health 400"));
        ZDO handed = server.Add(at + Vector3.right * 2f, Host.ServerId, Host.ObjectData(Host.Wall, "health 200"));
        ZDO doomed = server.Add(at + Vector3.right * 4f, Host.ServerId, Host.ObjectData(Host.DoorPiece, "closed"));
        server.Add(at + Vector3.right * 6f, Host.ServerId, Host.ObjectData(Host.Pillar, "health 1000"));
        Send(server, $"connected, server's delta mode {server.m_deltas}, first send");

        server.Move(moving, at + Vector3.forward * 2f);
        server.SetOwner(handed, Host.LocalPlayerId);
        server.Destroy(doomed);
        server.Add(at + Vector3.forward * 4f, Host.ServerId, Host.ObjectData(Host.Floor, "health 400"));
        Send(server, "one moved, one changed owner, one destroyed, one new");

        // The client claims its copy of one object, as the game does, which raises the copy's owner
        // revision, so the server's next delta for it does not fit.
        ZDOMan.instance.GetZDO(moving.m_uid).OwnerRevision++;
        server.SetData(moving, Host.ObjectData(Host.Floor, "health 350"));
        Send(server, "a delta on a copy the client claimed");
        Send(server, "the next send");
    }

    private static void Send(DeltaServer server, string what)
    {
        server.Send();
        Host.Run(0.2f);
        Console.WriteLine($"delta: {what}: packages {DeltaClientStats.Packages}, deltas {DeltaClientStats.Deltas}, "
                          + $"whole {DeltaClientStats.Whole}, asked {DeltaClientStats.Asked}, held {DeltaClientStats.Held}, "
                          + $"gave up {DeltaClientStats.GaveUp}; client equals server: {Host.SameAsServer(server)}");
    }
}
