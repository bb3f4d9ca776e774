// Stand-in for the devices behind the COM component TelroVoAtx: PKCS#11 tokens, card readers and
// cards are kept as files in one folder, TELROVOATX_DEVICES (by default "devices" beside
// TelroVoAtx.dll):
//   LIBRARY/            one folder for each PKCS#11 library name, such as HiCOSPKCS11.dll
//     SLOT/             one folder for each slot: 0, 1, ...
//       card            the card in that slot: key=value lines (atr, cardID, cardType, and the
//                       HCA... and HealthIDCardInfo... fields the card readers return)
//       NAME.cer        a certificate, readable without the PIN
//       NAME.key        its private key, encrypted with the token PIN
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelroVoAtx
{
    /// <summary>A card in a slot of a library's token.</summary>
    internal class Card
    {
        internal string Library;
        internal string Slot;
        internal Dictionary<string, string> Fields;

        internal string this[string name] => Fields.TryGetValue(name, out string value) ? value : "";
    }

    internal static class Devices
    {
        internal const string LibraryError = "2001";
        internal const string CardError = "2002";
        internal const string PinError = "2003";

        internal static string Root =>
            Environment.GetEnvironmentVariable("TELROVOATX_DEVICES") ?? Path.Combine(Path.GetDirectoryName(typeof(Devices).Assembly.Location), "devices");

        /// <summary>The folder of a PKCS#11 library; a missing one fails as a library that does not load.</summary>
        internal static string Library(string p11)
        {
            string folder = Path.Combine(Root, Path.GetFileName(p11 ?? ""));
            if (string.IsNullOrEmpty(p11) || !Directory.Exists(folder))
                throw new AtxException(LibraryError, "Cannot load the PKCS#11 library " + p11 + ".");
            return folder;
        }

        /// <summary>The cards in the slots of a library's token, by slot number.</summary>
        internal static List<Card> Cards(string library)
        {
            return Directory.GetDirectories(library)
                .Where(slot => File.Exists(Path.Combine(slot, "card")))
                .OrderBy(slot => int.TryParse(Path.GetFileName(slot), out int number) ? number : int.MaxValue)
                .Select(slot => new Card { Library = library, Slot = slot, Fields = ReadCard(Path.Combine(slot, "card")) })
                .ToList();
        }

        /// <summary>Every card in every reader.</summary>
        internal static List<Card> AllCards()
        {
            if (!Directory.Exists(Root)) throw new AtxException(CardError, "No Smart Card reader is connected.");
            return Directory.GetDirectories(Root).OrderBy(l => l, StringComparer.Ordinal).SelectMany(Cards).ToList();
        }

        /// <summary>The card the token's slot holds: the given slot, or the first slot with a card.</summary>
        internal static Card SlotCard(string p11, int slot)
        {
            List<Card> cards = Cards(Library(p11));
            Card card = slot < 0 ? cards.FirstOrDefault() : cards.FirstOrDefault(c => Path.GetFileName(c.Slot) == slot.ToString());
            return card ?? throw new AtxException(CardError, "No Smart Card is present for " + p11 + (slot < 0 ? "" : " in slot " + slot) + ".");
        }

        /// <summary>The card in the first reader.</summary>
        internal static Card FirstCard()
        {
            return AllCards().FirstOrDefault() ?? throw new AtxException(CardError, "No Smart Card is inserted.");
        }

        private static Dictionary<string, string> ReadCard(string path)
        {
            return File.ReadAllLines(path)
                .Where(line => line.Contains("="))
                .ToDictionary(line => line.Substring(0, line.IndexOf('=')).Trim(), line => line.Substring(line.IndexOf('=') + 1).Trim());
        }
    }
}
