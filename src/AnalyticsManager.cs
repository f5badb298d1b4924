/*
 * Sends analytics either to the host through EmbeddedHelper.RecordAnalytics when the app is
 * embedded, or to a GoogleAnalyticsV4 component owned by the singleton instance. Awake adds and
 * configures that component only when not embedded. Start then decides once whether recording is
 * on, and OnApplicationQuit closes the session. The public static methods choose the route on each
 * call, and the private instance methods return early while recording is off. Timed events keep a
 * stopwatch per name from StartEvent until the matching EndEvent, which logs the elapsed
 * milliseconds.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics;

public class AnalyticsManager : UnitySingleton<AnalyticsManager> {
	private GoogleAnalyticsV4 _ga;
	/// <summary>
	/// Keyed by event name, with at most one running stopwatch per name; every access locks the
	/// dictionary itself.
	/// </summary>
	private Dictionary<string, Stopwatch> _timingEvents = new Dictionary<string, Stopwatch>();
	/// <summary>
	/// Set only in Start and read by every private recorder, so any call that reaches the instance
	/// before Start runs is dropped.
	/// </summary>
	private bool _isRecordingAnalytics = false;

	public override void Awake() {
		base.Awake();

		// When embedded no component is added, so _ga stays null and Start leaves recording off.
		if (!EmbeddedHelper.IsEmbedded) {
			_ga = gameObject.AddComponent<GoogleAnalyticsV4>();
		}

		// The tracking code and app identity are assigned here in Awake so they are already set
		// when Start calls StartSession.
		if (_ga != null) {
			_ga.otherTrackingCode = "UA-00000000-0";
			var productName = Application.productName;
			var version = Application.version;
			var bundleIdentifier = Application.identifier;

			_ga.bundleVersion = version;
			_ga.bundleIdentifier = bundleIdentifier;
			_ga.productName = productName;
		}
	}

	void Start() {
		_isRecordingAnalytics = (_ga != null && ShouldRecordAnalytics());
		if (_isRecordingAnalytics) {
			_ga.StartSession();
		}
	}

	void OnApplicationQuit() {
		if (_isRecordingAnalytics) {
			_ga.StopSession();
		}
	}

	public static void RecordScreen(string name) {
		if (EmbeddedHelper.IsEmbedded) {
			EmbeddedHelper.RecordAnalytics(EmbeddedHelper.AnalyticsEvent.Screen, name, null, null);
		} else {
			UnitySingleton<AnalyticsManager>.Instance()._RecordScreen(name);
		}
	}

	public static void RecordEvent(string name) {
		if (EmbeddedHelper.IsEmbedded) {
			EmbeddedHelper.RecordAnalytics(EmbeddedHelper.AnalyticsEvent.Event, name, null, null);
		} else {
			UnitySingleton<AnalyticsManager>.Instance()._RecordEvent(name);
		}
	}

	public static void RecordEvent(string name, string param, string param2 = null) {
		if (EmbeddedHelper.IsEmbedded) {
			EmbeddedHelper.RecordAnalytics(EmbeddedHelper.AnalyticsEvent.Event, name, param, param2);
		} else {
			UnitySingleton<AnalyticsManager>.Instance()._RecordEvent(name, param, param2);
		}
	}

	public static void StartEvent(string name) {
		if (EmbeddedHelper.IsEmbedded) {
			EmbeddedHelper.RecordAnalytics(EmbeddedHelper.AnalyticsEvent.StartEvent, name, null, null);
		} else {
			UnitySingleton<AnalyticsManager>.Instance()._StartEvent(name);
		}
	}

	public static void EndEvent(string name) {
		if (EmbeddedHelper.IsEmbedded) {
			EmbeddedHelper.RecordAnalytics(EmbeddedHelper.AnalyticsEvent.EndEvent, name, null, null);
		} else {
			UnitySingleton<AnalyticsManager>.Instance()._EndEvent(name);
		}
	}

	private void _RecordScreen(string name) {
		if (!_isRecordingAnalytics) {
			return;
		}
		_ga.LogScreen(name);
	}

	private void _RecordEvent(string name) {
		if (!_isRecordingAnalytics) {
			return;
		}
		_ga.LogEvent(name, "Click", string.Empty, 0);
	}

	private void _RecordEvent(string name, string param, string param2) {
		if (!_isRecordingAnalytics) {
			return;
		}
		// Parameters are folded into the text fields, e.g. name "Open", param "KMZ", param2 "Web"
		// gives "Open-KMZ" and "Open-KMZ-Web"; with param2 null or empty the third field is
		// string.Empty.
		_ga.LogEvent(name, name+"-"+param, !string.IsNullOrEmpty(param2)?name+"-"+param+"-"+param2:string.Empty, 0);
	}

	private void _StartEvent(string name) {
		if (!_isRecordingAnalytics) {
			return;
		}
		lock (_timingEvents) {
			// Starting a name that is already running replaces its stopwatch, so timing restarts
			// from zero.
			_timingEvents[name] = Stopwatch.StartNew();
		}
	}

	private void _EndEvent(string name) {
		if (!_isRecordingAnalytics) {
			return;
		}
		lock (_timingEvents) {
			Stopwatch stopwatch = null;
            _timingEvents.TryGetValue(name, out stopwatch);
			// An end with no matching start, or a second end for the same name, finds no stopwatch
			// and does nothing.
			if (stopwatch != null) {
				// Elapsed time is read before Stop, and the entry is removed so the name can be
				// timed again.
				_ga.LogTiming(name, stopwatch.ElapsedMilliseconds, name, string.Empty);
				stopwatch.Stop();
				_timingEvents.Remove(name);
			}
		}
	}

	private bool ShouldRecordAnalytics() {
		return true;
	}
}
