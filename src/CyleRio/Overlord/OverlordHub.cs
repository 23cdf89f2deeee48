using System;

namespace CyleRio.Overlord
{
    /// <summary>
    /// What the mods sharing the Overlord window agree on. Each mod carries its own copy of this
    /// class, so shared state lives in AppDomain data.
    /// </summary>
    public static class OverlordHub
    {
        private const string KeybindOwnerKey = "CyleRio_Overlord_KeybindOwner";

        /// <summary>The text for the game's language: only English ships, so the text itself.</summary>
        public static string Tr(string text)
        {
            return text;
        }

        /// <summary>
        /// The first mod id to claim in the process owns the shared window's key binding. True
        /// when modId is (or just became) the owner, false for any other id and for null.
        /// </summary>
        public static bool ClaimKeybindOwner(string modId)
        {
            if (modId == null) return false;
            AppDomain domain = AppDomain.CurrentDomain;
            // The domain object is the one lock every copy of this class can see.
            lock (domain)
            {
                string owner = domain.GetData(KeybindOwnerKey) as string;
                if (owner == null)
                {
                    domain.SetData(KeybindOwnerKey, modId);
                    return true;
                }
                return owner == modId;
            }
        }
    }
}
