// Stand-in for the Steam client library: the user, lobby ids, lobby data and lobby joins that Steam answers later.
using Steamworks.Data;
using UnityEngine;

namespace Steamworks
{
    public readonly record struct SteamId(ulong Value)
    {
        public static implicit operator SteamId(ulong value) => new(value);

        public override string ToString() => Value.ToString();
    }

    public readonly record struct Friend(SteamId Id);

    public static class SteamClient
    {
        public static string Name { get; private set; } = "";

        /// <summary>
        /// Starts the client as the given user, with no lobby requests pending.
        /// </summary>
        public static void Init(string userName)
        {
            Name = userName;
            SteamMatchmaking.Reset();
        }
    }

    /// <summary>
    /// Lobby data that Steam has been asked for arrives when DeliverLobbyData is called.
    /// </summary>
    public static class SteamMatchmaking
    {
        private static readonly List<Lobby> Requested = new();

        public static event Action<Lobby>? OnLobbyDataChanged;

        /// <summary>
        /// Steam answers every pending lobby data request.
        /// </summary>
        public static void DeliverLobbyData()
        {
            List<Lobby> answered = Requested.ToList();
            Requested.Clear();
            answered.ForEach(lobby => OnLobbyDataChanged?.Invoke(lobby));
        }

        internal static void Request(Lobby lobby)
        {
            if (!Requested.Contains(lobby))
            {
                Requested.Add(lobby);
            }
        }

        internal static void Reset()
        {
            Requested.Clear();
            OnLobbyDataChanged = null;
        }
    }
}

namespace Steamworks.Data
{
    public enum RoomEnter
    {
        Success = 1,
        Error = 5,
    }

    /// <summary>
    /// A lobby known by id; copies share its data and its pending join.
    /// </summary>
    public readonly struct Lobby
    {
        private readonly LobbyRecord _record;

        public Lobby(SteamId id, string name, SteamId ownerId)
        {
            Id = id;
            _record = new LobbyRecord(name, ownerId);
        }

        public SteamId Id { get; }

        public Friend Owner => new(_record.OwnerId);

        public string GetData(string key) => key == "name" ? _record.Name : "";

        public bool Refresh()
        {
            SteamMatchmaking.Request(this);
            return true;
        }

        /// <summary>
        /// Stays pending until Steam answers it with AnswerJoin.
        /// </summary>
        public Task<RoomEnter> Join()
        {
            _record.PendingJoin = new TaskCompletionSource<RoomEnter>();
            return _record.PendingJoin.Task;
        }

        /// <summary>
        /// Steam answers the pending join; false when none is pending.
        /// </summary>
        public bool AnswerJoin(RoomEnter result)
        {
            TaskCompletionSource<RoomEnter>? pending = _record.PendingJoin;
            _record.PendingJoin = null;
            return pending?.TrySetResult(result) ?? false;
        }

        public void Leave() => Debug.Log($"[Steam] Left lobby {Id}.");

        private sealed class LobbyRecord(string name, SteamId ownerId)
        {
            public string Name { get; } = name;

            public SteamId OwnerId { get; } = ownerId;

            public TaskCompletionSource<RoomEnter>? PendingJoin { get; set; }
        }
    }
}
