// Stand-in for Unity.Netcode: a client that starts, is approved by the host and shuts down on the next frame.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode;

/// <summary>
/// Kept across scene loads. Only the client side exists here.
/// </summary>
public sealed class NetworkManager : MonoBehaviour
{
    private int _shutdownRequestedFrame = -1;

    public static NetworkManager? Singleton { get; private set; }

    public event Action<bool>? OnClientStopped;

    public bool IsClient { get; private set; }

    public bool IsServer { get; private set; }

    public bool IsHost => IsServer && IsClient;

    public bool IsListening { get; private set; }

    public ulong LocalClientId { get; internal set; }

    public bool StartClient()
    {
        if (IsListening)
        {
            return false;
        }

        IsClient = IsListening = true;
        Debug.Log("[Netcode] Client started; waiting for the host's approval.");
        return true;
    }

    /// <summary>
    /// Asks for a shutdown; ShutdownInternal runs on the next frame.
    /// </summary>
    public void Shutdown(bool discardMessageQueue = false)
    {
        if (IsListening && _shutdownRequestedFrame < 0)
        {
            _shutdownRequestedFrame = Time.frameCount;
        }
    }

    /// <summary>
    /// The transport hands the host's ConnectionApproved message to this client.
    /// </summary>
    public void ReceiveConnectionApproved(ulong clientId) =>
        new ConnectionApprovedMessage { OwnerClientId = clientId }.Handle(this);

    private void Awake() => Singleton = this;

    private void Update()
    {
        if (_shutdownRequestedFrame >= 0 && Time.frameCount > _shutdownRequestedFrame)
        {
            ShutdownInternal();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShutdownInternal()
    {
        _shutdownRequestedFrame = -1;
        bool wasServer = IsServer;
        IsClient = IsServer = IsListening = false;
        LocalClientId = 0;
        Debug.Log("[Netcode] Client stopped.");
        OnClientStopped?.Invoke(wasServer);
    }
}

/// <summary>
/// The host's answer to a client's connection request.
/// </summary>
internal sealed class ConnectionApprovedMessage
{
    public ulong OwnerClientId;

    /// <summary>
    /// Connects a listening client and gives it its client id.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Handle(NetworkManager networkManager)
    {
        if (!networkManager.IsListening)
        {
            return;
        }

        networkManager.LocalClientId = OwnerClientId;
        Debug.Log($"[Netcode] Connection approved; local client id {OwnerClientId}.");
    }
}

public class NetworkBehaviour : MonoBehaviour
{
    public bool IsServer => NetworkManager.Singleton?.IsServer ?? false;

    public bool IsHost => NetworkManager.Singleton?.IsHost ?? false;
}
