/*
 * Defines nested enums whose members name the distinct outcomes of player actions, from examining
 * and taking items through doors, containers, shops, light sources and consumables to loading a
 * save. In every enum the first member, Success or Found, has the value 0, so default(T) and an
 * unassigned field of these types read as the positive outcome. Values follow declaration order,
 * so inserting a member shifts the value of every member after it.
 */
namespace Bratano.Core.Engine
{
    public static partial class GameEngine
    {
        public enum ExamineResult
        {
            Success,
            ItemNotFound,
            Ambiguous
        }

        /// <summary>
        /// Ambiguous is last here (value 5) but third in ExamineResult (value 2), so outcomes from
        /// different enums must be mapped by name, not by casting the number.
        /// </summary>
        public enum TakeResult
        {
            Success,
            ItemNotFound,
            CannotBePickedUp,
            SceneryCannotBeTaken,
            TooHeavy,
            Ambiguous
        }

        public enum DropResult
        {
            Success,
            ItemNotFound,
            Ambiguous
        }

        public enum ReadResult
        {
            Success,
            ItemNotFound,
            Ambiguous,
            NotReadable
        }

        public enum TalkResult
        {
            Success,
            NpcNotFound,
            Ambiguous
        }

        public enum EndConversationResult
        {
            Success,
            NoOneAddressed
        }

        public enum SayResult
        {
            Success,
            NoOneAddressed,
            NoOneHere,
            NpcNotFound,
            Ambiguous
        }

        /// <summary>
        /// Unlike the other exit enums, MoveResult has no Ambiguous member.
        /// </summary>
        public enum MoveResult
        {
            Success,
            NoExit,
            DoorLocked,
            DoorClosed
        }

        public enum KnockExitResult
        {
            Success,
            NotFound,
            Ambiguous
        }

        /// <summary>
        /// UnlockExitResult and LockExitResult line up value for value and differ only at 3,
        /// AlreadyUnlocked versus AlreadyLocked.
        /// </summary>
        public enum UnlockExitResult
        {
            Success,
            NoExitThatWay,
            NotADoor,
            AlreadyUnlocked,
            NoKeyDefined,
            MissingKey,
            Ambiguous
        }

        public enum LockExitResult
        {
            Success,
            NoExitThatWay,
            NotADoor,
            AlreadyLocked,
            NoKeyDefined,
            MissingKey,
            Ambiguous
        }

        public enum OpenExitResult
        {
            Success,
            AlreadyOpen,
            Locked,
            NotFound,
            Ambiguous
        }

        public enum CloseExitResult
        {
            Success,
            AlreadyClosed,
            NotFound,
            Ambiguous
        }

        public enum ContainerOpenResult
        {
            Success,
            AlreadyOpen,
            ContainerNotFound,
            ContainerAmbiguous,
            ContainerNotAContainer,
            ContainerLocked
        }

        public enum ContainerCloseResult
        {
            Success,
            AlreadyClosed,
            ContainerNotFound,
            ContainerAmbiguous,
            ContainerNotAContainer
        }

        /// <summary>
        /// Lookup enums use Found instead of Success and drop the Container prefix, so NotFound is
        /// 1 here while ContainerNotFound is 3 in TakeFromResult and PutResult; translating a
        /// lookup outcome needs an explicit switch.
        /// </summary>
        public enum ContainerLookupResult
        {
            Found,
            NotFound,
            Ambiguous,
            NotAContainer
        }

        public enum UnlockResult
        {
            Success,
            ContainerNotFound,
            ContainerAmbiguous,
            ContainerNotAContainer,
            AlreadyUnlocked,
            NoKeyDefined,
            MissingKey
        }

        /// <summary>
        /// Only the container LockResult has ContainerOpen, at value 5, which places NoKeyDefined
        /// and MissingKey one value higher than in UnlockResult (6 and 7 against 5 and 6).
        /// </summary>
        public enum LockResult
        {
            Success,
            ContainerNotFound,
            ContainerAmbiguous,
            ContainerNotAContainer,
            AlreadyLocked,
            ContainerOpen,
            NoKeyDefined,
            MissingKey
        }

        public enum TakeFromResult
        {
            Success,
            ItemNotFound,
            ItemAmbiguous,
            ContainerNotFound,
            ContainerAmbiguous,
            ContainerNotAContainer,
            ContainerLocked,
            ContainerClosed
        }

        /// <summary>
        /// TakeAllFromResult lacks the two item members of TakeFromResult, so its ContainerNotFound
        /// is 1 rather than 3.
        /// </summary>
        public enum TakeAllFromResult
        {
            Success,
            ContainerNotFound,
            ContainerAmbiguous,
            ContainerNotAContainer,
            ContainerLocked,
            ContainerClosed
        }

        public enum LookInResult
        {
            Success,
            ContainerNotFound,
            ContainerAmbiguous,
            ContainerNotAContainer,
            ContainerLocked,
            ContainerClosed
        }

        /// <summary>
        /// With eleven members PutResult is the widest enum here; ContainerFull,
        /// SameItemAndContainer and ItemNotAllowed take the values 8, 9 and 10.
        /// </summary>
        public enum PutResult
        {
            Success,
            ItemNotFound,
            ItemAmbiguous,
            ContainerNotFound,
            ContainerAmbiguous,
            ContainerNotAContainer,
            ContainerLocked,
            ContainerClosed,
            ContainerFull,
            SameItemAndContainer,
            ItemNotAllowed
        }

        public enum BuyResult
        {
            Success,
            NoShop,
            ItemNotFound,
            Ambiguous,
            SoldOut,
            CannotAfford
        }

        /// <summary>
        /// BuyResult and SellResult share their first four members with equal values; at 4 they
        /// diverge into SoldOut and EssentialItem.
        /// </summary>
        public enum SellResult
        {
            Success,
            NoShop,
            ItemNotFound,
            Ambiguous,
            EssentialItem,
            ContainerNotEmpty
        }

        public enum NpcLookupResult
        {
            Found,
            NotFound,
            Ambiguous
        }

        public enum LightResult
        {
            Success,
            ItemNotFound,
            Ambiguous,
            NotALightSource,
            NoBatteryInstalled,
            NoFuelLeft,
            AlreadyLit,
            IgnitionToolRequired
        }

        public enum ExtinguishResult
        {
            Success,
            ItemNotFound,
            Ambiguous,
            NotALightSource,
            NotLit
        }

        /// <summary>
        /// TargetAmbiguous (8) and Ambiguous (9) are distinct members, as are NotFound and
        /// TargetNotFound, so a handler has to test each of them separately.
        /// </summary>
        public enum ConsumableResult
        {
            Success,
            NotFound,
            NotConsumable,
            NoNeed,
            Empty,
            TargetRequired,
            InvalidTarget,
            TargetNotFound,
            TargetAmbiguous,
            Ambiguous
        }

        public enum PressResult
        {
            Success,
            ItemNotFound,
            Ambiguous,
            NothingHappens
        }

        public enum ManipulateResult
        {
            Success,
            NotFound,
            Ambiguous,
            NoEffect,
            MissingTool,
            WrongTool
        }

        /// <summary>
        /// The failure members NoSaveFound, IncompatibleWorld and InvalidSave take the values 1 to
        /// 3.
        /// </summary>
        public enum LoadResult
        {
            Success,
            NoSaveFound,
            IncompatibleWorld,
            InvalidSave
        }
    }
}
