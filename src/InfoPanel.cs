/*
 * Cycles through a fixed set of lines. Each message takes the next line, pushes the others up one
 * line height, sits in the bottom slot for four seconds and plays the invalid-operation sound.
 */
using UnityEngine;

namespace Bellanor
{
	public class InfoPanel : MonoBehaviour {

		public InfoLine[] lines;
		int _currentLine;

		public enum MessageType
		{
			Info,
			Error,
		}

		public void PushMessage(string message, InfoPanel.MessageType type = InfoPanel.MessageType.Info)
		{
			InfoLine line = lines[_currentLine];
			_currentLine ++;
			// Wraps the index; with 5 lines it goes from 4 back to 0.
			_currentLine = _currentLine % lines.Length;

			foreach(InfoLine aLine in lines)
			{
				if(aLine != line)
					aLine.MoveUp();
			}

			line.SetText(message, lines.Length - 1, 4, type);

			Game.instance.soundManager.PlaySound(eSoundId.eSFX_InvalidOperation);
		}

	}
}
