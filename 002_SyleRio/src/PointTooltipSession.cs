/*
 * Shows a detail tooltip for a hovered session point on a graph and places it beside that point.
 * OpenTooltip is the entry point. It drops the hover when hovering is disabled, a blocker is
 * registered or hit in front of the chart, or too few points are rendered. Otherwise it looks up
 * the point's data, fills the labels through FillTooltip, anchors itself at the point and, when
 * the baseline is visible, draws a fading dashed line down to zero. When the anchor's x position
 * changes, RepositionPopup later shifts the popup away from the screen edges; subclasses extend
 * FillTooltip and CloseTooltip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ChartAndGraph;
using geniikw.DataRenderer2D;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PointTooltipSession : MonoBehaviour {
	[Header("Setup")]
	public bool IsCompact;

	[Header("Offset")]
	public RectTransform Pointer;
	public RectTransform Popup;
	public CanvasGroup CanvasGroup;
	/// <summary>
	/// Popup shift used near the left screen edge; its negation is used near the right edge.
	/// </summary>
	public Vector2 OffsetX = new Vector2(50f, 0f);
	/// <summary>
	/// Edge margins are in reference-resolution pixels; RepositionPopup scales them to the current
	/// screen.
	/// </summary>
	public float OffsetXThreshold = 150f;
	/// <summary>
	/// Popup shift used when the popup would run past the top; its x is mirrored when the anchor is
	/// on the right half of the screen.
	/// </summary>
	public Vector2 OffsetY = new Vector2(175f, -200f);
	public float OffsetYThreshold = 50f;

	[Header("Graph")]
	public PopulateGraphSession PopulateGraph;
	public GraphChartBase Graph;
	public UILine DashLine;
	public Image OrigScorePoint;

	[Header("Hover Conditions")]
	public bool IsDisabledHovering;
	public bool CheckForSessionIdToHover;
	public int HoverMinSessions;
	public Vector3 TooltipOffset;

	[Header("Label Text Values")]
	public TextMeshProUGUI Date;
	public TextMeshProUGUI Time;
	public TextMeshProUGUI Score;
	public TextMeshProUGUI StaminaRating;
	public TextMeshProUGUI OrigScore;
	public TextMeshProUGUI Targets;
	public TextMeshProUGUI Seconds;
	public TextMeshProUGUI Exercise;
	public TextMeshProUGUI Program;
	public TextMeshProUGUI ProgramPhase;
	public TextMeshProUGUI RenderMode;
	public TextMeshProUGUI DualTask;

	/// <summary>
	/// Last anchor x in world space; RepositionPopup only runs when it changes, so hovering points
	/// at the same x keeps the current placement.
	/// </summary>
	private float prevPosX;
	private RectTransform _rectTransform;
	public CanvasScaler _canvasScaler;

	/// <summary>
	/// One-based graph x of the point last opened.
	/// </summary>
	public int CurrentTooltipX;

	public GraphBlocker graphBlocker;

	void Start()
	{
		if (Graph != null) graphBlocker = Graph.GetComponent<GraphBlocker>();
		// When hovering is disabled the tooltip keeps its scene visibility, since OpenTooltip
		// never shows it in that case.
		if (!IsDisabledHovering) gameObject.SetActive(false);
		if (DashLine != null) DashLine.gameObject.SetActive(false);
		if (OrigScorePoint != null) OrigScorePoint.gameObject.SetActive(false);
	}

	public void OpenTooltip(GraphChartBase.GraphEventArgs args)
	{
		// Cached lazily on the first open; RepositionPopup relies on the canvas scaler being set
		// here.
		if (_rectTransform == null) _rectTransform = GetComponent<RectTransform>();
		if (_canvasScaler == null) _canvasScaler = GetComponentInParent<CanvasScaler>();

		if (IsDisabledHovering) return;
		if (graphBlocker != null && graphBlocker.HasBlockers()) return;
		if (CheckForSessionIdToHover && PopulateGraph.RenderedPoints.Count < HoverMinSessions) return;

		// RaycastAll returns hits sorted front to back, so an object named Blocker in front of the
		// first chart item cancels the hover, while anything behind a chart item is ignored once
		// the loop breaks.
		var pointer = new PointerEventData(EventSystem.current) {pointerId = -1};
		pointer.position = Input.mousePosition;
		var results = new List<RaycastResult>();
		EventSystem.current.RaycastAll(pointer, results);
		for (int i = 0; i < results.Count; i++)
		{
			if (results[i].gameObject.name == "Blocker") return;
			if (results[i].gameObject.GetComponent<ChartItem>() != null) break;
		}

		var isBaselineHidden = PopulateGraph.IsBaselineHidden(0);
		// Graph x values start at 1, so a point at x = 3 reads RenderedPoints[2].
		var pointData = PopulateGraph.RenderedPoints[(int)args.Value.x - 1];
		FillTooltip(pointData);
		// With the baseline shown, the tooltip anchors at the point's original score rather than
		// at the hovered y value.
		var origScore = isBaselineHidden ? args.Value.y : pointData.OrigScore;
		Graph.PointToWorldSpace(out var v, args.Value.x, args.Value.y);
		Graph.PointToWorldSpace(out var v2, args.Value.x, origScore);
		Graph.PointToWorldSpace(out var v3, args.Value.x, 0);
		Graph.PointToWorldSpace(out var v4, args.Value.x, pointData.OrigScore);
		_rectTransform.position = v2 + TooltipOffset;
		gameObject.SetActive(true);
		CurrentTooltipX = (int)args.Value.x;

		if (prevPosX != _rectTransform.position.x)
		{
			prevPosX = _rectTransform.position.x;
			// The reposition coroutine is started through the DataManager singleton's RunCoroutine
			// rather than on this component.
			Singleton<DataManager>.Instance.RunCoroutine(RepositionPopup());
		}

		// The dashed line runs from the anchor down to y = 0 and is only drawn while the baseline
		// is visible.
		if (!isBaselineHidden)
		{
			DashLine.line.option.color = GetDashedLineGradient(args.Value.y, pointData.OrigScore);
			DashLine.line.EditPoint(0, v2, 1f);
			DashLine.line.EditPoint(1, v3, 1f);
			DashLine.gameObject.SetActive(true);
		}
	}
	
	public virtual void CloseTooltip()
	{
		gameObject.SetActive(false);
		DashLine.gameObject.SetActive(false);
		OrigScorePoint.gameObject.SetActive(false);
	}

	/// <summary>
	/// Builds a white gradient that stays opaque up to time 1 - originScore/score and fades to
	/// transparent at the end. For score 80 and originScore 60 the line is fully opaque for its
	/// first quarter, then fades out.
	/// </summary>
	Gradient GetDashedLineGradient(double score, double originScore)
	{
		var gradient = new Gradient();

		var colorKey = new GradientColorKey[2];
		colorKey[0].color = Color.white;
		colorKey[0].time = 0f;
		colorKey[1].color = Color.white;
		colorKey[1].time = 1f;

		var alphaKey = new GradientAlphaKey[3];
		alphaKey[0].alpha = 1f;
		alphaKey[0].time = 0f;
		alphaKey[1].alpha = 1f;
		alphaKey[1].time = 1f - (float)(originScore/score);
		alphaKey[2].alpha = 0f;
		alphaKey[2].time = 1f;

		gradient.SetKeys(colorKey, alphaKey);
		return gradient;
	}

	public virtual void FillTooltip(PopulateGraphSession.SessionPointData PointData)
	{
		var datetime = new DateTimeOffset(PointData.Date);
		// TimeSpan parsing accepts a leading minus but not a plus, so "+05:30" is stripped to
		// "05:30" and adds five and a half hours; a null or unparsable offset leaves the date
		// unshifted.
		if (PointData.UTCOffset != null && TimeSpan.TryParse(PointData.UTCOffset.Replace("+", ""), System.Globalization.CultureInfo.InvariantCulture, out var offSet)) datetime = datetime.Add(offSet);
		// The compact layout puts date, time and time zone on the Date label alone; the Time label
		// is left untouched.
		if (IsCompact) {
			Date.text = datetime.ToDateStringPretty("MMM dd, yyyy") + " • " + datetime.ToString("h:mm tt").ToUpper() + " " +
			            MiscHelper.GetBestTimezoneFormat(PointData.TimeZone, PointData.UTCOffset);
		}
		else {
			Date.text = "Date:  <b>" + datetime.ToDateStringPretty("MMM dd, yyyy");
			Time.text = "Time:  <b>" + datetime.ToString("h:mm tt").ToUpper() + " " + MiscHelper.GetBestTimezoneFormat(PointData.TimeZone, PointData.UTCOffset);
		}

		var scoreStr = PointData.Score.ToString("0.00");
		var origScoreStr = PointData.OrigScore.ToString("0.00");
		Score.text = $"Score:  <b>{scoreStr}";
		OrigScore.text = $"Speed:  <b>{origScoreStr}";
		// The speed line shows only when the rounded strings differ, so 12.341 against 12.338
		// (both "12.34") hides it.
		OrigScore.gameObject.SetActive(scoreStr != origScoreStr);

		Targets.text = $"Targets:  <b>{PointData.Targets.ToString()}";
		Seconds.text = $"Seconds:  <b>{PointData.Durations.ToString()}";
		Exercise.text = $"Exercise:  <b>{PointData.Exercise}";
		ProgramPhase.text = $"Phase:  <b>{PointData.ProgramPhase}";
		RenderMode.text = $"Render Mode:  <b>{PointData.RenderMode}";

		// Collects the active add-ons into one label, for example "Optic Flow, +Stroop"; the label
		// is hidden when none apply.
		var dualTasks = new List<string>();
		if (!string.IsNullOrWhiteSpace(PointData.DualTask)) dualTasks.Add(PointData.DualTask);
		if (PointData.OpticFlow) dualTasks.Add("Optic Flow");
		if (PointData.StroopWordCount > 0) dualTasks.Add("+Stroop");
		if (PointData.MathOpCount > 0) dualTasks.Add("+Math");
		if (PointData.ReactExposure > 0) dualTasks.Add("+React");
		if (PointData.ImpulseExposure > 0) dualTasks.Add("+Impulse");
		if (PointData.MemoryCount > 0) dualTasks.Add("+Memory");
		if (PointData.DistractionExposure > 0) dualTasks.Add("+Distraction");
		if (dualTasks.Count > 0) {
			this.DualTask.text = $"Dual Task:  <b>{string.Join(", ", dualTasks)}";
			this.DualTask.gameObject.SetActive(true);
		}
		else {
			this.DualTask.gameObject.SetActive(false);
		}

		// TrialMode is matched case-insensitively; the rating is score times trial count, so 2.5
		// over 4 trials shows "10.00".
		if (PointData.TrialMode.ToLower().Contains("stamina")) {
			StaminaRating.text = "Stamina Rating:  <b>" + (PointData.Score * PointData.TrialCount).ToString("0.00");
			StaminaRating.gameObject.SetActive(true);
		}
		else {
			StaminaRating.gameObject.SetActive(false);
		}
		// Open training has no phase, so the phase label is hidden here and shown again for other
		// programs.
		if (PointData.IsOpenTraining) {
			Program.text = "Program:  <b>Open Training";
			ProgramPhase.gameObject.SetActive(false);
		}
		else {
			Program.text = $"Program:  <b>{PointData.Program}";
			ProgramPhase.gameObject.SetActive(true);
		}
	}

	IEnumerator RepositionPopup()
	{
		if (Pointer != null)
		{
			// Kept transparent while waiting so the popup isn't seen at its old offset; the anchor
			// position is read only after the frame ends.
			CanvasGroup.alpha = 0f;
			yield return new WaitForEndOfFrame();

			var screenPos = Camera.main.WorldToScreenPoint(_rectTransform.position);
			Vector2 offset = Vector2.zero;

			// Ratios of the actual screen to the canvas reference resolution convert the popup
			// size and the thresholds to screen pixels; the width is halved because it is checked
			// on each side of the anchor.
			var offsetYScale = Screen.height/_canvasScaler.referenceResolution.y;
			var offsetXScale = Screen.width/_canvasScaler.referenceResolution.x;
			var height = Popup.sizeDelta.y * offsetYScale;
			var width = Popup.sizeDelta.x * offsetXScale / 2;
			var offsetYThreshold = OffsetYThreshold * offsetYScale;
			var offsetXThreshold = OffsetXThreshold * offsetXScale;

			// Top overflow takes priority over the side checks. At scale 1 on 1920x1080 with a
			// 400x300 popup, y 800 + 300 exceeds 1080 - 50, so the top offset is used, mirrored to
			// (-175, -200) when x is past 960; otherwise x 250 - 200 falling below 150 picks
			// OffsetX.
			if (screenPos.y + height > Screen.height - offsetYThreshold) {
				offset = screenPos.x < Screen.width / 2 ? OffsetY : new Vector2(-OffsetY.x, OffsetY.y);
			}
			else if (screenPos.x - width < offsetXThreshold) offset = OffsetX;
			else if (screenPos.x + width > Screen.width - offsetXThreshold) offset = -OffsetX;

			var offsetPos = new Vector3(offset.x, offset.y, 0);
			Popup.localPosition = offsetPos;
			// The pointer gets the opposite of the popup's offset; with no edge nearby both return
			// to zero.
			Pointer.localPosition = Vector3.zero - offsetPos;
			CanvasGroup.alpha = 1f;
			gameObject.SetActive(true);
		}
	}
}
