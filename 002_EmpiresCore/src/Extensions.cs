/*
 * Word-style predicates over Diplomacy.Relationship and Pact.Relationship values, so status checks
 * such as OurStatus(with).IsUnmet() in Pact read plainly.
 */
using System.Diagnostics.Contracts;

namespace Empires.Core
{
    public static class Extensions
    {
        [Pure]
        public static bool IsUnmet(this Diplomacy.Relationship relation)
        {
            return relation == Diplomacy.Relationship.Unmet;
        }

        [Pure]
        public static bool IsAtPeace(this Diplomacy.Relationship relation)
        {
            return relation == Diplomacy.Relationship.Peace;
        }

        [Pure]
        public static bool IsAtWar(this Diplomacy.Relationship relation)
        {
            // WarRequestingPeace also counts as war, so a side that has asked for peace stays at
            // war until the state changes, and IsAtWar and IsAtWarRequestingPeace can both be
            // true.
            return relation == Diplomacy.Relationship.War ||
                   relation == Diplomacy.Relationship.WarRequestingPeace;
        }

        [Pure]
        public static bool IsAtWarRequestingPeace(this Diplomacy.Relationship relation)
        {
            return relation == Diplomacy.Relationship.WarRequestingPeace;
        }

        [Pure]
        public static bool HasAccepted(this Pact.Relationship relation)
        {
            return relation == Pact.Relationship.Accepted;
        }

        [Pure]
        public static bool IsRequesting(this Pact.Relationship relation)
        {
            return relation == Pact.Relationship.Requesting;
        }

        [Pure]
        public static bool HasNotAccepted(this Pact.Relationship relation)
        {
            return relation == Pact.Relationship.NotAccepted;
        }
    }
}
