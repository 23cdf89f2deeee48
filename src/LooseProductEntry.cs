/*
 * Holds a loose product's proto, name and id; equality compares only Id.
 */
using System;
using Mafi.Localization;

namespace CheatPP
{
    public struct LooseProductEntry : IEquatable<LooseProductEntry>
    {
        public Mafi.Core.Products.LooseProductProto Proto;
        public string Name;
        public string Id;

        public bool Equals(LooseProductEntry other) => Id == other.Id;
    }
}
