// Stand-in for the game's own code (RoR2, RoR2.ContentManagement, RoR2.Artifacts, HG): content
// catalogs built from the content packs the host assigns, the run's availability, the local
// players, the character input the plug-in hooks and the Command cube's picker. It is not the
// game: only what the plug-in and the example host call, written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HG;
using RoR2.ContentManagement;
using RoR2.UI;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace HG
{
    public readonly struct ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] items;
        public ReadOnlyArray(T[] items) => this.items = items;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace RoR2.ContentManagement
{
    public sealed class ContentPack
    {
        public string identifier;
        public readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();
    }

    public readonly struct ReadOnlyContentPack
    {
        private readonly ContentPack pack;
        public ReadOnlyContentPack(ContentPack pack) => this.pack = pack;
        public string identifier => pack.identifier;
        public IEnumerable<ItemDef> itemDefs => pack.itemDefs;
        public IEnumerable<EquipmentDef> equipmentDefs => pack.equipmentDefs;
    }

    public static class ContentManager
    {
        public static event Action<ReadOnlyArray<ReadOnlyContentPack>> onContentPacksAssigned;

        /// <summary>
        /// The host's step: builds the catalogs from the packs in order, then raises
        /// onContentPacksAssigned.
        /// </summary>
        public static void SetContentPacks(params ContentPack[] packs)
        {
            ItemCatalog.Build(packs.SelectMany(pack => pack.itemDefs));
            EquipmentCatalog.Build(packs.SelectMany(pack => pack.equipmentDefs));
            PickupCatalog.Build();
            ItemTierCatalog.Build();
            onContentPacksAssigned?.Invoke(new ReadOnlyArray<ReadOnlyContentPack>(packs.Select(pack => new ReadOnlyContentPack(pack)).ToArray()));
        }
    }
}

namespace RoR2.Artifacts
{
    public static class CommandArtifactManager
    {
        public static GameObject commandCubePrefab;
    }
}

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    /// <summary>
    /// Unlike the game's enum, this one has no NoTier member, so an item cannot be given that tier
    /// here.
    /// </summary>
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, VoidTier1, VoidTier2, VoidTier3, VoidBoss }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
        public bool hidden;
        public string nameToken;
        public string descriptionToken;
        public Sprite pickupIconSprite;
        public AssetReference pickupIconReference;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public bool canDrop = true;
        public bool isLunar;
        public bool isBoss;
        public string nameToken;
        public string descriptionToken;
        public Sprite pickupIconSprite;
        public AssetReference pickupIconReference;
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
    }

    public static class ItemCatalog
    {
        public static ItemDef[] allItemDefs { get; private set; } = Array.Empty<ItemDef>();
        internal static void Build(IEnumerable<ItemDef> items)
        {
            allItemDefs = items.ToArray();
            for (int i = 0; i < allItemDefs.Length; i++) allItemDefs[i].itemIndex = (ItemIndex)i;
        }
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < allItemDefs.Length ? allItemDefs[(int)index] : null;
    }

    public static class EquipmentCatalog
    {
        public static EquipmentDef[] equipmentDefs { get; private set; } = Array.Empty<EquipmentDef>();
        public static IEnumerable<EquipmentIndex> allEquipment => equipmentDefs.Select(equipment => equipment.equipmentIndex);
        internal static void Build(IEnumerable<EquipmentDef> equipment)
        {
            equipmentDefs = equipment.ToArray();
            for (int i = 0; i < equipmentDefs.Length; i++) equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
        }
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) =>
            index >= 0 && (int)index < equipmentDefs.Length ? equipmentDefs[(int)index] : null;
    }

    public static class ItemTierCatalog
    {
        public static ItemTierDef[] allItemTierDefs { get; private set; } = Array.Empty<ItemTierDef>();
        // One definition per tier the items use, in the order the content first gives them.
        internal static void Build() => allItemTierDefs = ItemCatalog.allItemDefs.Select(item => item.tier).Distinct()
            .Select(tier =>
            {
                var definition = ScriptableObject.CreateInstance<ItemTierDef>();
                definition.tier = tier;
                return definition;
            }).ToArray();
    }

    public readonly struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) => this.value = value;
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object other) => other is PickupIndex index && Equals(index);
        public override int GetHashCode() => value;
    }

    public sealed class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
        public string pickupToken;
        internal Sprite iconSprite;
        internal AssetReference iconReference;
        public Sprite GetIcon() => iconSprite;
        public AssetReference GetIconReference() => iconReference;
    }

    public static class PickupCatalog
    {
        private static PickupDef[] pickups = Array.Empty<PickupDef>();
        public static int pickupCount => pickups.Length;
        // Items first, then equipment: one pickup each.
        internal static void Build()
        {
            IEnumerable<PickupDef> items = ItemCatalog.allItemDefs.Select(item => new PickupDef
            {
                itemIndex = item.itemIndex, nameToken = item.nameToken, pickupToken = item.nameToken,
                iconSprite = item.pickupIconSprite, iconReference = item.pickupIconReference,
            });
            IEnumerable<PickupDef> equipment = EquipmentCatalog.equipmentDefs.Select(definition => new PickupDef
            {
                equipmentIndex = definition.equipmentIndex, nameToken = definition.nameToken, pickupToken = definition.nameToken,
                iconSprite = definition.pickupIconSprite, iconReference = definition.pickupIconReference,
            });
            // Only items and equipment become pickups here, so an index counts items first and
            // then equipment. The game's catalog also holds other pickups, such as lunar coins.
            pickups = items.Concat(equipment).ToArray();
            for (int i = 0; i < pickups.Length; i++) pickups[i].pickupIndex = new PickupIndex(i);
        }
        public static PickupDef GetPickupDef(PickupIndex index) => index.isValid ? pickups[index.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex index) =>
            pickups.FirstOrDefault(pickup => index != ItemIndex.None && pickup.itemIndex == index)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex index) =>
            pickups.FirstOrDefault(pickup => index != EquipmentIndex.None && pickup.equipmentIndex == index)?.pickupIndex ?? PickupIndex.none;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isRental;
        public int upgradeValue;
        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
            isRental = false;
            upgradeValue = 0;
        }
    }

    public sealed class Language
    {
        /// <summary>The host's string table: token to text.</summary>
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string text) ? text : token;
    }

    public struct ResourceAvailability
    {
        public bool available { get; private set; }
        public void MakeAvailable() => available = true;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onAvailablePickupsModified;
        private readonly HashSet<PickupIndex> unavailable = new HashSet<PickupIndex>();

        private void OnEnable() => instance = this;
        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // Everything in the content is available unless the host removes it.
        public bool IsItemAvailable(ItemIndex index) => ItemCatalog.GetItemDef(index) && !unavailable.Contains(PickupCatalog.FindPickupIndex(index));
        public bool IsEquipmentAvailable(EquipmentIndex index) =>
            EquipmentCatalog.GetEquipmentDef(index) && !unavailable.Contains(PickupCatalog.FindPickupIndex(index));

        /// <summary>The host removes a pickup from the run.</summary>
        public void DisablePickup(PickupIndex index)
        {
            if (unavailable.Add(index)) onAvailablePickupsModified?.Invoke(this);
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        private void OnEnable() => instance = this;
        private void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();
        public EquipmentIndex currentEquipment = EquipmentIndex.None;
        public int GetItemCountEffective(ItemIndex index) => items.TryGetValue(index, out int count) ? count : 0;
        public void GivePickup(PickupIndex pickup, int count)
        {
            PickupDef definition = PickupCatalog.GetPickupDef(pickup);
            if (definition == null) return;
            if (definition.itemIndex != ItemIndex.None) items[definition.itemIndex] = GetItemCountEffective(definition.itemIndex) + count;
            else currentEquipment = definition.equipmentIndex;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory;
        public CharacterBody body;
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
    }

    public sealed class LocalUser
    {
        public MPEventSystem eventSystem;
        public Player inputPlayer;
        public CharacterMaster cachedMaster;
        public PauseScreenController pauseScreenController;
        public CameraRigController cameraRigController;
        // A cursor open on the user's event system focuses the UI.
        public bool isUIFocused => eventSystem && eventSystem.cursorOpenerCount > 0;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsers = new List<LocalUser>();
        public static LocalUser FindLocalUser(Player player) => localUsers.FirstOrDefault(user => user.inputPlayer == player);
    }

    public class NetworkUser : MonoBehaviour
    {
        public LocalUser localUser;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public struct ButtonState
        {
            private bool held, suppressed;
            public bool down { get; private set; }
            public void PushState(bool pressed)
            {
                held = pressed;
                if (!pressed) suppressed = false;
                down = pressed && !suppressed;
            }
            // A held button that is suppressed reads up until it is released.
            public void SuppressUntilReleased()
            {
                suppressed = held;
                down = false;
            }
        }

        private struct ButtonBuffers
        {
            public ButtonState skill1, skill2, skill3, skill4, jump, interact, activateEquipment, activateKeyItem, ping,
                keyItemNextElement, keyItemPrevElement;
        }

        public NetworkUser networkUser;
        private ButtonBuffers buttonBuffers;
        public bool isMoving { get; private set; }
        public bool primaryDown => buttonBuffers.skill1.down;
        public bool secondaryDown => buttonBuffers.skill2.down;
        public bool jumpDown => buttonBuffers.jump.down;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            LocalUser user = networkUser ? networkUser.localUser : null;
            if (user == null) return;
            bool focused = user.isUIFocused;
            isMoving = !focused && !user.pauseScreenController && user.inputPlayer.GetButton("Move");
            if (CanSendBodyInput()) PollInputToButtonBuffers();
            else buttonBuffers = default;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CanSendBodyInput()
        {
            LocalUser user = networkUser ? networkUser.localUser : null;
            return user != null && !user.isUIFocused && !user.pauseScreenController;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PollInputToButtonBuffers()
        {
            Player input = networkUser.localUser.inputPlayer;
            buttonBuffers.skill1.PushState(input.GetButton("PrimarySkill"));
            buttonBuffers.skill2.PushState(input.GetButton("SecondarySkill"));
            buttonBuffers.skill3.PushState(input.GetButton("UtilitySkill"));
            buttonBuffers.skill4.PushState(input.GetButton("SpecialSkill"));
            buttonBuffers.jump.PushState(input.GetButton("Jump"));
            buttonBuffers.interact.PushState(input.GetButton("Interact"));
            buttonBuffers.activateEquipment.PushState(input.GetButton("Equipment"));
            buttonBuffers.activateKeyItem.PushState(input.GetButton("KeyItem"));
            buttonBuffers.ping.PushState(input.GetButton("Ping"));
            buttonBuffers.keyItemNextElement.PushState(input.GetButton("KeyItemNext"));
            buttonBuffers.keyItemPrevElement.PushState(input.GetButton("KeyItemPrev"));
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        public LocalUser localUser;
        public bool lookEnabled { get; private set; }

        private void Update() => GenerateCameraModeContext();

        // Camera look applies while the UI is not focused.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GenerateCameraModeContext()
        {
            LocalUser user = localUser;
            lookEnabled = user != null && !user.isUIFocused;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<CharacterBody, PickupIndex, int> onCharacterPickupItem;

        /// <summary>A body receives a pickup: its inventory gets it and the event is raised.</summary>
        public static void GrantPickup(CharacterBody body, PickupIndex pickup, int count)
        {
            if (body.master && body.master.inventory) body.master.inventory.GivePickup(pickup, count);
            onCharacterPickupItem?.Invoke(body, pickup, count);
        }
    }

    public class GenericPickupController : MonoBehaviour
    {
        public UniquePickup pickup;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStartClient() { }
    }

    public class PickupIndexNetworker : MonoBehaviour
    {
        public UniquePickup pickupState = new UniquePickup(PickupIndex.none);
    }

    public class NetworkUIPromptController : MonoBehaviour
    {
        public Action<NetworkUIPromptController, LocalUser, CameraRigController> onDisplayBegin;
        private CameraRigController displayCamera;
        /// <summary>The bytes sent to the server, in order, for the host that plays it.</summary>
        public readonly List<byte[]> messagesToServer = new List<byte[]>();

        public CharacterMaster currentParticipantMaster { get; private set; }
        public LocalUser currentLocalParticipant { get; private set; }
        public bool isDisplaying => displayCamera;

        public CameraRigController currentCamera
        {
            get => displayCamera;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (displayCamera == value) return;
                displayCamera = value;
                if (value) onDisplayBegin?.Invoke(this, currentLocalParticipant, value);
            }
        }

        /// <summary>
        /// The host's step: the prompt is given to a master. A local user's master takes control
        /// and the prompt shows through that user's camera.
        /// </summary>
        public void SetParticipantMaster(CharacterMaster master)
        {
            if (currentLocalParticipant != null)
            {
                currentCamera = null;
                OnControlEnd();
            }
            currentParticipantMaster = master;
            currentLocalParticipant = master ? LocalUserManager.localUsers.FirstOrDefault(user => user.cachedMaster == master) : null;
            if (currentLocalParticipant == null) return;
            OnControlBegin();
            currentCamera = currentLocalParticipant.cameraRigController;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnControlBegin() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnControlEnd() { }

        public NetworkWriter BeginMessageToServer() => new NetworkWriter();
        /// <summary>
        /// The game sends this message to the server over the network connection. This stub only
        /// stores the written bytes, so a message is just what the caller wrote: the type byte and
        /// a four-byte option index, five bytes in all.
        /// </summary>
        public void FinishMessageToServer(NetworkWriter writer) => messagesToServer.Add(writer.ToArray());
    }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }
        public enum MessageType : byte { UniquePickup = 1 }
        public class UniquePickupUnityEvent : UnityEvent<UniquePickup> { }

        public Option[] options = Array.Empty<Option>();
        public UniquePickupUnityEvent onUniquePickupSelected = new UniquePickupUnityEvent();
        public bool isDelusionChoice;
        public bool isRebirthChoice;
        public GameObject panelPrefab;
        /// <summary>The cube's own pickup; none for a picker of several.</summary>
        public PickupIndex pickupIndex = PickupIndex.none;
        private GameObject panel;

        public PickupIndex GetPickupIndex() => pickupIndex;

        private void Awake()
        {
            if (TryGetComponent(out NetworkUIPromptController prompt)) prompt.onDisplayBegin = OpenPanel;
        }

        private void OnDestroy()
        {
            if (panel) Destroy(panel);
        }

        // The native display: the picker panel with the options.
        private void OpenPanel(NetworkUIPromptController prompt, LocalUser user, CameraRigController camera)
        {
            if (panel) return;
            panel = new GameObject("PickupPickerPanel", typeof(RectTransform));
            panel.AddComponent<PickupPickerPanel>().Initialize(this);
        }

        /// <summary>The player's choice: handled at once on the server, sent to it by a client.</summary>
        public void SubmitChoice(int index)
        {
            if (NetworkServer.active)
            {
                HandlePickupSelected(index);
                return;
            }
            NetworkUIPromptController prompt = GetComponent<NetworkUIPromptController>();
            NetworkWriter writer = prompt.BeginMessageToServer();
            writer.Write((byte)MessageType.UniquePickup);
            writer.Write(index);
            prompt.FinishMessageToServer(writer);
        }

        /// <summary>The server's handling of a client's message: the type byte, then the option index.</summary>
        public static bool ReadClientMessage(byte[] message, out int index)
        {
            index = message.Length == 5 && message[0] == (byte)MessageType.UniquePickup ? BitConverter.ToInt32(message, 1) : -1;
            return index >= 0;
        }

        private void HandlePickupSelected(int index)
        {
            if (!NetworkServer.active || index < 0 || index >= options.Length || !options[index].available) return;
            onUniquePickupSelected.Invoke(options[index].pickup);
        }

        // A client learns that the server took its choice; the panel closes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcHandlePickupSelected(int index)
        {
            if (panel) Destroy(panel);
        }

        /// <summary>A cube's listener: the pickup drops where the cube stood, and the cube goes away.</summary>
        public void DropPickup(UniquePickup pickup)
        {
            var drop = new GameObject("GenericPickup").AddComponent<GenericPickupController>();
            drop.pickup = pickup;
            drop.transform.position = transform.position;
            drop.OnStartClient();
            Destroy(gameObject);
        }

        /// <summary>A cube's listener: the participant gets the pickup directly, and the cube goes away.</summary>
        public void AttemptGrantPickupDirectly(UniquePickup pickup)
        {
            CharacterMaster master = GetComponent<NetworkUIPromptController>().currentParticipantMaster;
            if (master && master.body) GlobalEventManager.GrantPickup(master.body, pickup.pickupIndex, 1);
            Destroy(gameObject);
        }
    }
}
