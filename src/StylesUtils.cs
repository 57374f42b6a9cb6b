/*
 * Holds static rich-text color tags that text code can put in front of strings, so the same colors
 * need not be repeated in the language files. Most tags are hex color tags, and the item-condition
 * tags use named colors. The fields are public and mutable, and the constructor does nothing,
 * since every member is static.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public class StylesUtils
	{
		// some color styles that we can re-use instead of putting yet another color in the lang files
		public static string HTML_POSITIVE = "<#37D581>";
		public static string HTML_NEGATIVE = "<#FF4342>";
		public static string HTML_INFORMATION = "<#F66F32>";
		public static string HTML_DETAIL_TITLE = "<#FED149>";
		/// <summary>
		/// The perfect and good conditions use the same color.
		/// </summary>
		public static string HTML_ITEM_PERFECT = "<color=green>";
		public static string HTML_ITEM_GOOD = "<color=green>";
		public static string HTML_ITEM_MED = "<color=yellow>";
		public static string HTML_ITEM_LOW = "<color=orange>";
		public static string HTML_ITEM_BROKEN = "<color=red>";
		public static string HTML_NOTIF_LEVEL = "<#509EFB>";
		public static string HTML_NOTIF_INVESTMENT = "<#F67D2B>";
		public static string HTML_NOTIF_KICK = "<#BE0B0B>";
		public static string HTML_NOTIF_JOIN = "<#0BBE0B>";
		public static string HTML_NOTIF_CHEST_RARE = "<#156CFF>";
		public static string HTML_NOTIF_QUEST_ADVENTURE_BOSS_KILL = "<#E50000>";
		public static string HTML_NOTIF_ACHIEVEMENT = "<#F3C247>";
		public static string HTML_CHAT_USER_PLAYER = "<#31EE8A>";
		public static string HTML_CHAT_USER_BUILDING = "<#FEE728>";
		public static string HTML_CHAT_USER_MAYOR = "<#5FF6FC>";
		public static string HTML_INFO = "<#664B30>";
		
		public StylesUtils()
		{
		}

		/// <summary>
		/// Entry 0 is an empty string, so prefixing text with it adds no color. Entries 1 to 5 each
		/// add a distinct color tag.
		/// </summary>
		public static readonly List<string> HTML_NOTIF_ITEM_QUALITIES = new List<string>() { string.Empty, "<#24FF00>", "<#00FFF0>", "<#FF00CE>", "<#CC00FF>", "<#FFCC00>" };
	}
}
