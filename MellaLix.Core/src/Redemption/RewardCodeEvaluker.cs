using System;

namespace MellaLix.Core.Redemption
{
    /// <summary>
    /// Kinds of rewards a code can grant.
    /// </summary>
    public enum RewardCodeKind
    {
        /// <summary>
        /// CharacterSkin is 0, which is why RedeemResult defaults to it for results that carry no
        /// reward.
        /// </summary>
        CharacterSkin,
        PlayerTitle,
        Currency,
        Emote,
        CosmeticBundle
    }

    /// <summary>
    /// Result codes for code redemption attempts.
    /// </summary>
    public enum RedeemStatus
    {
        /// <summary>
        /// Success is 0, so default(RedeemResult).Succeeded is true.
        /// </summary>
        Success,
        EmptyCode,
        InvalidCode,
        AlreadyRedeemed,
        UnavailableInCurrentVersion
    }

    /// <summary>
    /// A single code mapping to a unique reward target.
    /// </summary>
    public readonly struct RewardCodeDefinition
    {
        public readonly string NormalizedCodeId;
        public readonly string DisplayCode;
        public readonly RewardCodeKind RewardKind;
        public readonly string RewardTargetId;
        public readonly string RewardDisplayName;
        public readonly Skins.SkinReleaseAvailability ReleaseAvailability;

        public RewardCodeDefinition(
            string displayCode,
            RewardCodeKind rewardKind,
            string rewardTargetId,
            string rewardDisplayName,
            Skins.SkinReleaseAvailability releaseAvailability = Skins.SkinReleaseAvailability.AvailableInCurrentVersion)
        {
            DisplayCode = displayCode ?? string.Empty;
            // Derived from the raw display code, so a null or whitespace code yields "", and
            // Register ignores it.
            NormalizedCodeId = NormalizeCode(displayCode);
            RewardKind = rewardKind;
            RewardTargetId = rewardTargetId ?? string.Empty;
            RewardDisplayName = rewardDisplayName ?? string.Empty;
            ReleaseAvailability = releaseAvailability;
        }

        /// <summary>Normalizes code input: trims whitespace and converts to lowercase invariant.</summary>
        public static string NormalizeCode(string rawInput)
        {
            // Only leading and trailing whitespace is removed. "  Ab Cd\t" becomes "ab cd",
            // keeping the inner space. The invariant lower-casing gives the same result under
            // every culture.
            return string.IsNullOrWhiteSpace(rawInput) ? string.Empty : rawInput.Trim().ToLowerInvariant();
        }
    }

    /// <summary>
    /// Outcome structure returned by code redemption attempts.
    /// </summary>
    public readonly struct RedeemResult
    {
        /// <summary>
        /// Built only through the constructor, which turns null strings into empty ones.
        /// </summary>
        public readonly RedeemStatus Status;
        public readonly RewardCodeKind RewardKind;
        public readonly string RewardTargetId;
        public readonly string RewardDisplayName;
        public readonly string Message;

        public bool Succeeded => Status == RedeemStatus.Success;

        /// <summary>
        /// Failure results without a reward keep CharacterSkin and empty target and display
        /// strings.
        /// </summary>
        public RedeemResult(RedeemStatus status, string message, RewardCodeKind rewardKind = RewardCodeKind.CharacterSkin, string rewardTargetId = null, string rewardDisplayName = null)
        {
            Status = status;
            Message = message ?? string.Empty;
            RewardKind = rewardKind;
            RewardTargetId = rewardTargetId ?? string.Empty;
            RewardDisplayName = rewardDisplayName ?? string.Empty;
        }
    }

    /// <summary>
    /// Contract for resolving reward codes.
    /// </summary>
    public interface IRewardCodeBackend
    {
        /// <summary>Attempts to look up a reward code by input string.</summary>
        bool TryFindCode(string rawInput, out RewardCodeDefinition definition);
    }

    /// <summary>
    /// Local, offline-compatible, hardcoded backend for single-player reward codes.
    /// Includes the jungle code mapping for the Surprise Party Vex cosmetic skin.
    /// </summary>
    public sealed class LocalRewardCodeBackend : IRewardCodeBackend
    {
        /// <summary>Authorized jungle code for the Surprise Party Vex cosmetic skin.</summary>
        public const string AuthorizedSurprisePartyCode = "ZalvoFenBirth";

        /// <summary>
        /// Keys are already lower-cased by NormalizeCode, and the case-insensitive comparer also
        /// matches keys that differ only in case.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, RewardCodeDefinition> _definitions
            = new System.Collections.Generic.Dictionary<string, RewardCodeDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A later Register call with the same normalized code replaces this entry.
        /// </summary>
        public LocalRewardCodeBackend()
        {
            // Register authorized jungle code reward for Surprise Party Vex
            Register(new RewardCodeDefinition(
                AuthorizedSurprisePartyCode,
                RewardCodeKind.CharacterSkin,
                "vex_surprise_party",
                "Surprise Party Vex",
                Skins.SkinReleaseAvailability.AvailableInCurrentVersion));
        }

        /// <summary>Snapshot of currently registered definitions.</summary>
        public System.Collections.Generic.IReadOnlyCollection<RewardCodeDefinition> RegisteredDefinitions => _definitions.Values;

        /// <summary>Registers or updates a code mapping.</summary>
        public void Register(RewardCodeDefinition definition)
        {
            // Whitespace-only ids are dropped silently. A duplicate id overwrites the earlier
            // entry, so the last registration wins.
            if (string.IsNullOrWhiteSpace(definition.NormalizedCodeId)) return;
            _definitions[definition.NormalizedCodeId] = definition;
        }

        public bool TryFindCode(string rawInput, out RewardCodeDefinition definition)
        {
            // Normalizing here lets callers pass raw player input, e.g. " CODE1 " finds "code1".
            string normalized = RewardCodeDefinition.NormalizeCode(rawInput);
            if (string.IsNullOrEmpty(normalized))
            {
                definition = default;
                return false;
            }
            return _definitions.TryGetValue(normalized, out definition);
        }
    }

    /// <summary>
    /// Pure evaluation logic to determine a redemption attempt outcome.
    /// </summary>
    public static class RewardCodeEvaluator
    {
        /// <summary>
        /// Evaluates and executes the redemption attempt using the provided backend contract.
        /// </summary>
        /// <param name="rawInput">Player input code string.</param>
        /// <param name="backend">Reward code backend provider.</param>
        /// <param name="isAlreadyRedeemed">Callback checking if a code ID is already redeemed in local/cloud state.</param>
        /// <param name="grantRewardAndPersist">Callback to fire to grant reward and persist state on success.</param>
        public static RedeemResult Redeem(
            string rawInput,
            IRewardCodeBackend backend,
            Func<string, bool> isAlreadyRedeemed,
            Action<RewardCodeDefinition> grantRewardAndPersist)
        {
            // Checks run in this order: empty, unknown, unavailable, already redeemed, then grant.
            // A redeemed code whose reward becomes unavailable reports
            // UnavailableInCurrentVersion, not AlreadyRedeemed.
            string normalized = RewardCodeDefinition.NormalizeCode(rawInput);
            if (string.IsNullOrEmpty(normalized))
            {
                return new RedeemResult(RedeemStatus.EmptyCode, "Please enter a reward code.");
            }

            // A null backend reports InvalidCode instead of throwing. The raw input is passed on,
            // so each backend must normalize it itself.
            if (backend == null || !backend.TryFindCode(rawInput, out var def))
            {
                return new RedeemResult(RedeemStatus.InvalidCode, "Invalid code. Please check the code and try again.");
            }

            if (def.ReleaseAvailability != Skins.SkinReleaseAvailability.AvailableInCurrentVersion)
            {
                return new RedeemResult(
                    RedeemStatus.UnavailableInCurrentVersion,
                    "This reward is not available in the current version.",
                    def.RewardKind,
                    def.RewardTargetId,
                    def.RewardDisplayName);
            }

            // The callback receives the normalized id. A null callback skips this check entirely.
            if (isAlreadyRedeemed != null && isAlreadyRedeemed(def.NormalizedCodeId))
            {
                return new RedeemResult(
                    RedeemStatus.AlreadyRedeemed,
                    $"Code already redeemed — {def.RewardDisplayName} is already unlocked.",
                    def.RewardKind,
                    def.RewardTargetId,
                    def.RewardDisplayName);
            }

            // Success path
            grantRewardAndPersist?.Invoke(def);
            // The grant runs before the result is built. If the callback throws, the exception
            // propagates and no result is returned. A null grant callback still reports Success.
            return new RedeemResult(
                RedeemStatus.Success,
                $"Code redeemed! {def.RewardDisplayName} unlocked.",
                def.RewardKind,
                def.RewardTargetId,
                def.RewardDisplayName);
        }
    }
}
