/*
 * Shows a Tweener's number in a TextMeshProUGUI, rewriting the text each time Current changes. A
 * non-empty format string takes priority and receives the rounded, comma-grouped number as {0}.
 * Otherwise formater, if set, receives the raw unrounded Current; failing both, the grouped number
 * is shown as is.
 */
using System;
using TMPro;

namespace Bellanor {
	public class TextTweener : Tweener {

		private string _format;
		private TextMeshProUGUI _target;
		private Func<double, string> _formater;

		public TextTweener(TextMeshProUGUI text, long startingValue, string format = null, Func<double, string> formater = null)
		{
			_formater = formater;
			_format = format;
			_target = text;
			// Init comes last because setting Current calls Update, which reads _target and the
			// format fields assigned above.
			Init(text, startingValue);
		}

		public string format {
			get {
				return _format;
			}
			set {
				if (_format != value) {
					_format = value;
					// A changed format re-renders at once, without waiting for Current to change.
					Update();
				}
			}
		}

		protected override void Update() {
			if (_target != null) {
				string display = Utils.FormatNumber(Utils.RealRound(Current), ',');
				if (!string.IsNullOrEmpty(_format)) {
					_target.text = string.Format(_format, display);
				} else if (_formater != null) {
					_target.text = _formater(Current);
				} else {
					_target.text = display;
				}
			}
		}
	}
}
