/*
 * Fills the post-training results screen. Init gathers earlier sessions that match the current
 * exercise, derives a best score and a recent average, and sets the static labels. It then takes
 * post-session data from the cache or from an API call. LoadPostSessionData shows achievements and
 * either the improvement section or a note, and AnimateResults drives the gauges and the
 * improvement counter. The caller's onAPILoad receives the response, including an empty one after
 * a failed call.
 */
using System.Collections.Generic;
using System.Linq;
using SyleRio.Tooltip;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public class TrainingResults : MonoBehaviour
{
	/// <summary>
	/// Up to this many of the newest matching sessions, highest SessionNumber first, feed the
	/// average.
	/// </summary>
	[SerializeField] private int _averageSamplecount = 5;
	[SerializeField] private Color _scoreTextColor = new Color(0.47f, 1f, 0.89f);

	[Header("Score")]
	[SerializeField] private RadialChartGauge _scoreRadialChart;
	[SerializeField] private TMP_Text _scoreTitleText;
	[SerializeField] private TMP_Text _scoreValueText;
	[SerializeField] private TooltipHoverItem _infoTextScore;
	[SerializeField] private GameObject _highScoreSection;
	[SerializeField] private GameObject _avgScoreSection;
	[SerializeField] private TMP_Text _avgScoreValue;


	[Header("Score Fraction")]
	[SerializeField] private GameObject _scoreFractionSection;
	[SerializeField] private TMP_Text _scoreFractionTop;
	[SerializeField] private TMP_Text _scoreFractionBottom;

	[Header("NT Score")]
	[SerializeField] private GameObject _ntScoreSection;
	[SerializeField] private TMP_Text _ntScoreLabel;

	[Header("NTTA")]
	[SerializeField] private ChartGauge _nttaChart;
	[SerializeField] private TMP_Text _nttaLabel;


	[Header("Stroop Response Time")]
	[SerializeField] private GameObject _stroopResponseTimeSection;
	[SerializeField] private TMP_Text _stroopResponseTimeLabel;

	[Header("Achievement")]
	[SerializeField] private GameObject _achievementSection;
	[SerializeField] private AchievementBoxSmall[] _achievementBoxes;

	[Header("Improvement")]
	[SerializeField] private GameObject _improvementSection;
	[SerializeField] private RadialChart _improvementRadialChart;
	[SerializeField] private TMP_Text _improvementValueText;
	[SerializeField] private CanvasGroup _landmarkGroup;
	[SerializeField] private TMP_Text _landmarkLeft;
	[SerializeField] private TMP_Text _landmarkMiddle;
	[SerializeField] private TMP_Text _landmarkRight;
	[Range(0f, 1f)]
	[SerializeField] private float _improvementMinRate = 0.75f;


	[Header("Note")]
	[SerializeField] private GameObject _noteSection;
	[SerializeField] private TMP_Text _noteLabel;


	/// <summary>
	/// trainingData describes the run just finished; a non-null postSessionDataCache skips the API
	/// call.
	/// </summary>
	public void Init(TrainingResultsData trainingData, PostSessionData postSessionDataCache, System.Action<PostSessionData> onAPILoad)
	{
		DataManager dataManager = Singleton<DataManager>.Instance;

		// get session data
		List<SessionData> sessions = dataManager.SessionsData.Sessions
				.Where(SessionFilter(dataManager.CurrentSelectedData))
				.OrderByDescending(s => s.SessionNumber)
				.ToList();

		// get high score and average score
		float highScore = 0;
		// highScore and averageScore stay 0 when no earlier session passes the filter.
		float averageScore = 0;
		List<float> scores = new List<float>();
		if (sessions.Count > 0)
		{
			if (trainingData.ScoreDisplayType == TrainingResultsData.ScoreDisplay.ThreeTargets)
			{
				// Aggregate finds the best fNormAt4 over all matching sessions and keeps the
				// earlier one on ties. The average below uses only the newest _averageSamplecount
				// sessions.
				SessionData highSession = sessions.Aggregate((s1, s2) => s1.fNormAt4 > s2.fNormAt4 ? s1 : s2);
				highScore = highSession.fNormAt4;
				foreach (SessionData session in sessions)
				{
					scores.Add(session.fNormAt4);
					if (scores.Count >= _averageSamplecount)
					{
						break;
					}
				}
			}
			else if (trainingData.ScoreDisplayType == TrainingResultsData.ScoreDisplay.CorrectSelections)
			{
				SessionData highSession = sessions.Aggregate((s1, s2) => s1.iNumberOfCorrectSelections > s2.iNumberOfCorrectSelections ? s1 : s2);
				highScore = highSession.iNumberOfCorrectSelections;
				foreach (SessionData session in sessions)
				{
					// Only sessions whose targets × trials equal this run's ScoreTotal enter the
					// average; e.g. 4 targets × 5 trials match a total of 20. The high score still
					// spans all sessions.
					if (session.iTargets * session.iTrials == trainingData.ScoreTotal)
					{
						scores.Add(session.iNumberOfCorrectSelections);
						if (scores.Count >= _averageSamplecount)
						{
							break;
						}
					}
				}
			}
			else if (trainingData.ScoreDisplayType == TrainingResultsData.ScoreDisplay.SuccessfulTrials)
			{
				// Score shows successful trials
			}
			averageScore = scores.GetMean();
		}

		// Without cached data the response arrives later, so the labels below are set before
		// LoadPostSessionData runs.
		if (postSessionDataCache == null)
		{
			// call api for post session data
			dataManager.RunCoroutine(APIUtils.POST_API_Call<PostSessionData>(
					dataManager,
					"Account/GetPostSessionResults",
					JsonUtility.ToJson(dataManager.Captured_Data),
					null,
					response =>
					{
						// The caller receives this response through onAPILoad inside
						// LoadPostSessionData.
						postSessionDataCache = response;
						LoadPostSessionData(postSessionDataCache, trainingData, averageScore, highScore, onAPILoad);
					},
					_ =>
					{
						// On failure a fresh PostSessionData goes the same way, so onAPILoad is
						// still called. The success-only sections depend on its Result.
						PostSessionData response = new PostSessionData();
						LoadPostSessionData(response, trainingData, averageScore, highScore, onAPILoad);
					}));
		}
		else
		{
			LoadPostSessionData(postSessionDataCache, trainingData, averageScore, highScore, onAPILoad);
		}

		// score digit to decimal point
		if (trainingData.ScoreDisplayType == TrainingResultsData.ScoreDisplay.ThreeTargets)
		{
			_scoreValueText.gameObject.SetActive(true);
			_scoreFractionSection.SetActive(false);
			_avgScoreValue.text = averageScore.ToDecimalFormat();
		}
		else if (trainingData.ScoreDisplayType == TrainingResultsData.ScoreDisplay.CorrectSelections)
		{
			_scoreValueText.gameObject.SetActive(false);
			_scoreFractionSection.SetActive(true);
			_scoreFractionBottom.text = trainingData.ScoreTotal.ToString();
			// The mean is floored before formatting, so a mean of 13.6 with a total of 20 is built
			// as 13 over 20.
			_avgScoreValue.text = string.Format("{0}/{1}", System.Math.Floor(averageScore).ToDecimalFormat(0, 0, false), trainingData.ScoreTotal);
		}
		else if (trainingData.ScoreDisplayType == TrainingResultsData.ScoreDisplay.SuccessfulTrials)
		{
			_scoreValueText.gameObject.SetActive(false);
			_scoreFractionSection.SetActive(true);
			_scoreFractionBottom.text = trainingData.ScoreTotal.ToString();
			// This mode gathers no scores, so no average is shown.
			_avgScoreValue.text = "";
		}

		// A blank title or description keeps the text already in the labels.
		if (!string.IsNullOrWhiteSpace(trainingData.ScoreTitle))
		{
			_scoreTitleText.text = trainingData.ScoreTitle;
		}

		if (!string.IsNullOrWhiteSpace(trainingData.ScoreDescription))
		{
			_infoTextScore.Text = trainingData.ScoreDescription;
		}

		// The section shows if either value is positive. With both values, the speed line follows
		// the score line after a blank line.
		if (trainingData.NTScore > 0 || trainingData.NTSpeed > 0)
		{
			_ntScoreSection.SetActive(true);

			if (trainingData.NTScore > 0)
			{
				_ntScoreLabel.text = GenerateScoreText("SyleRio Score", trainingData.NTScore.ToDecimalFormat());
			}
			else
			{
				_ntScoreLabel.text = "";
			}

			if (trainingData.NTSpeed > 0)
			{
				// The separator is added only when a score line was written first.
				_ntScoreLabel.text += (_ntScoreLabel.text.Length > 0 ? "\n\n" : "") + GenerateScoreText("Speed", trainingData.NTSpeed.ToDecimalFormat());
			}
		}
		else
		{
			_ntScoreSection.SetActive(false);
		}

		// The NTTA gauge and label show only when there is a positive total to divide by.
		if (trainingData.NTTAScoreTotal > 0)
		{
			_nttaChart.gameObject.SetActive(true);
			_nttaLabel.text = GenerateScoreText("NTTA Score", string.Format("{0}/{1}", trainingData.NTTAScore, trainingData.NTTAScoreTotal));
		}
		else
		{
			_nttaChart.gameObject.SetActive(false);
		}

		// Only the first positive response time is shown, checked in this order: Stroop, math,
		// react, impulse, memory.
		if (trainingData.StroopAverageResponseTime > 0)
		{
			_stroopResponseTimeSection.SetActive(true);
			_stroopResponseTimeLabel.text = GenerateScoreText("Avg. Stroop Response Time", trainingData.StroopAverageResponseTime.ToDecimalFormat());
		}
		else if (trainingData.MathOpAverageResponseTime > 0)
		{
			_stroopResponseTimeSection.SetActive(true);
			_stroopResponseTimeLabel.text = GenerateScoreText("Avg. Math Response Time", trainingData.MathOpAverageResponseTime.ToDecimalFormat());
		}
		else if (trainingData.ReactAverageResponseTime > 0)
		{
			_stroopResponseTimeSection.SetActive(true);
			_stroopResponseTimeLabel.text = GenerateScoreText("Avg. React Response Time", trainingData.ReactAverageResponseTime.ToDecimalFormat());
		}
		else if (trainingData.ImpulseAverageResponseTime > 0)
		{
			_stroopResponseTimeSection.SetActive(true);
			_stroopResponseTimeLabel.text = GenerateScoreText("Avg. Impulse Response Time", trainingData.ImpulseAverageResponseTime.ToDecimalFormat());
		}
		else if (trainingData.MemoryAverageResponseTime > 0)
		{
			_stroopResponseTimeSection.SetActive(true);
			_stroopResponseTimeLabel.text = GenerateScoreText("Avg. Memory Response Time", trainingData.MemoryAverageResponseTime.ToDecimalFormat());
		}
		else
		{
			_stroopResponseTimeSection.SetActive(false);
		}
	}

	/// <summary>
	/// Wraps the value in a TextMeshPro rich-text color tag from _scoreTextColor as RGBA hex,
	/// giving e.g. "Speed: &lt;color=#RRGGBBAA&gt;value&lt;/color&gt;".
	/// </summary>
	private string GenerateScoreText(string label, string value)
	{
		return label + ": <color=#" + ColorUtility.ToHtmlStringRGBA(_scoreTextColor) + ">" + value + "</color>";
	}

	/// <summary>
	/// Everything except the final callback depends on Result being exactly "Success". Otherwise
	/// the achievement, improvement and note sections keep their state and no gauge animates.
	/// </summary>
	private void LoadPostSessionData(PostSessionData response, TrainingResultsData trainingData, float averageScore, float highScore, System.Action<PostSessionData> onAPILoad)
	{
		if (response.Result == "Success")
		{
			DataManager dataManager = Singleton<DataManager>.Instance;

			// achievements
			if (dataManager.CurrentSelectedData.iTargets > 0 && _achievementBoxes.Length > 0)
			{
				// Boxes beyond the returned achievements are hidden; e.g. three boxes and two
				// achievements hide the third.
				for (int i = 0; i < _achievementBoxes.Length; i++)
				{
					if (i < response.Data.Achievements.Length)
					{
						_achievementBoxes[i].Show(response.Data.Achievements[i]);
					}
					else
					{
						_achievementBoxes[i].Hide();
					}
				}
				_achievementSection.SetActive(true);
			}
			else
			{
				_achievementSection.SetActive(false);
			}

			// check whether improvement rate can be shown
			float initialBaseline = dataManager.AllUserInfo.Data.fInitialBaseline;
			// Improvement shows only when the final baseline beats the user's initial one.
			// Otherwise the note shows the tip text when a tip description came back.
			if (response.Data.fFinalBaseline > initialBaseline)
			{
				_improvementSection.SetActive(true);
				_noteSection.SetActive(false);
			}
			else
			{
				_improvementSection.SetActive(false);
				_noteSection.SetActive(true);

				if (response.Data.Tip != null && response.Data.Tip.Description != null)
				{
					_noteLabel.text = response.Data.Tip.Description.GetCurrentLangText();
				}
			}

			// start charts animation
			AnimateResults(trainingData, averageScore, highScore, response.Data.fFinalBaseline, initialBaseline);
		}

		if (onAPILoad != null)
		{
			onAPILoad(response);
		}
	}

	/// <summary>
	/// prevHighscore is the best earlier score from Init. Once the fill completes, a current Score
	/// above it shows the high-score section; otherwise the average section shows.
	/// </summary>
	private void AnimateResults(TrainingResultsData trainingData, float averageScore, float prevHighscore, float currentBaseline, float initialBaseline)
	{
		if (trainingData.ScoreDisplayType == TrainingResultsData.ScoreDisplay.ThreeTargets)
		{
			// The gauge scales to the larger of score and average, so reaching the average fills
			// it. E.g. score 1.2 with average 1.5 gives a rate of 0.8, while score 2 with average
			// 1.5 gives 1.
			float maxScore = Mathf.Max(trainingData.Score, averageScore);
			float _finalScoreRate = Mathf.Min(trainingData.Score / maxScore, 1f);
			int _scoreDigitCount = ((long)(_finalScoreRate * maxScore)).GetNumberOfDigits();
			_scoreRadialChart.SetFill(
					_finalScoreRate,
					(progress, isAnimationCompleted) =>
					{
						// At a progress equal to the rate the text reads Score in both cases: rate
						// × average when below it, 1 × Score otherwise.
						_scoreValueText.text = (progress * maxScore).ToDecimalFormat(2, _scoreDigitCount);

						if (isAnimationCompleted)
						{
							if (trainingData.Score > prevHighscore) // new highscore??
							{
								_highScoreSection.SetActive(true);
							}
							else
							{
								_avgScoreSection.SetActive(true);
							}
						}
					},
					true);
		}
		else if (trainingData.ScoreDisplayType == TrainingResultsData.ScoreDisplay.CorrectSelections)
		{
			// The counter scales progress by the same ScoreTotal used for the rate, so at the
			// final rate it reads Score.
			float _finalScoreRate = trainingData.Score / trainingData.ScoreTotal;
			int _scoreDigitCount = ((long)trainingData.Score).GetNumberOfDigits();
			_scoreRadialChart.SetFill(
					_finalScoreRate,
					(progress, isAnimationCompleted) =>
					{
						_scoreFractionTop.text = (progress * trainingData.ScoreTotal).ToDecimalFormat(0, _scoreDigitCount, false);

						if (isAnimationCompleted)
						{
							if (trainingData.Score > prevHighscore) // new highscore??
							{
								_highScoreSection.SetActive(true);
							}
							else
							{
								_avgScoreSection.SetActive(true);
							}
						}
					},
					true);
		}
		else if (trainingData.ScoreDisplayType == TrainingResultsData.ScoreDisplay.SuccessfulTrials)
		{
			// The fill is the same as for CorrectSelections, but no high-score or average section
			// is shown when it completes.
			float _finalScoreRate = trainingData.Score / trainingData.ScoreTotal;
			int _scoreDigitCount = ((long)trainingData.Score).GetNumberOfDigits();
			_scoreRadialChart.SetFill(
					_finalScoreRate,
					(progress, isAnimationCompleted) =>
					{
						_scoreFractionTop.text = (progress * trainingData.ScoreTotal).ToDecimalFormat(0, _scoreDigitCount, false);
					},
					true);
		}

		if (trainingData.NTTAScoreTotal > 0)
		{
			// The casts force floating-point division; e.g. 7 of 10 gives 0.7.
			float _finalNTTARate = (float)trainingData.NTTAScore / (float)trainingData.NTTAScoreTotal;
			int nttaDigitCount = trainingData.NTTAScore.GetNumberOfDigits();
			_nttaChart.SetFill(
					_finalNTTARate,
					(progress, isAnimationCompleted) =>
					{
						_nttaLabel.text = string.Format("{0}/{1}", (progress * trainingData.NTTAScoreTotal).ToDecimalFormat(0, nttaDigitCount, false), trainingData.NTTAScoreTotal);
					},
					true);
		}

		// Percentage gain of the current over the initial baseline, clamped at 0, and 0 when the
		// initial baseline is 0. E.g. 3.0 over 2.0 gives 50.
		float improvementRate = initialBaseline == 0 ? 0f : Mathf.Max((currentBaseline / initialBaseline - 1f) * 100f, 0f);
		_landmarkGroup.alpha = 0;
		_landmarkLeft.text = "";
		_landmarkMiddle.text = "";
		_landmarkRight.text = "";
		// Landmarks label the whole hundreds passed. Below 100 there are none; 100–199 shows +100%
		// on the right; 200–299 shows +100% and +200%. From 300 the last three hundreds show, e.g.
		// 345 gives +100%, +200% and +300%.
		if (improvementRate >= 100f)
		{
			if (improvementRate < 200f)
			{
				_landmarkRight.text = "+100%";
			}
			else if (improvementRate < 300f)
			{
				_landmarkLeft.text = "+100%";
				_landmarkRight.text = "+200%";
			}
			else
			{
				int roundedDown = (Mathf.FloorToInt(improvementRate / 100f) * 100);
				_landmarkLeft.text = string.Format("+{0}%", roundedDown - 200);
				_landmarkMiddle.text = string.Format("+{0}%", roundedDown - 100);
				_landmarkRight.text = string.Format("+{0}%", roundedDown);
			}
		}
		int numberOfDigitsImprovement = ((long)improvementRate).GetNumberOfDigits();
		// E.g. a rate of 150 with the default 0.75 gives 0.75 + 50/400 = 0.875. At exactly 200 the
		// remainder is 0, so the target is 0.75.
		float targetRate = _improvementMinRate + (improvementRate % 100f) / 4f / 100f;
		// The counter shows +0% until the animation reports progress.
		_improvementValueText.text = "+" + 0f.ToDecimalFormat(0, numberOfDigitsImprovement, false) + "%";
		if (improvementRate > 0)
		{
			_improvementRadialChart.SetFill1(
					targetRate,
					progress =>
					{
						// t rescales progress to reach 1 when the fill reaches targetRate. That
						// brings the counter to the full improvementRate and the landmarks to full
						// opacity.
						float t = progress * (1f / targetRate);
						_improvementValueText.text = "+" + (improvementRate * t).ToDecimalFormat(0, numberOfDigitsImprovement, false) + "%";
						_landmarkGroup.alpha = t;
					});
		}
		else
		{
			// A zero rate overrides what LoadPostSessionData chose and shows the note section.
			_improvementSection.SetActive(false);
			_noteSection.SetActive(true);
		}
	}

	// generate session filter
	private System.Func<SessionData, bool> SessionFilter(CurrentExerciseData exercise)
	{
		// A past session is rejected when it lacks a feature the current exercise uses. Features
		// the exercise does not use never reject a session.
		return (sessionData) =>
		{
			if (exercise.BlueTargets == "distribute" && !sessionData.bDistribute)
			{
				return false;
			}
			if (exercise.BlueTargets == "selective" && !sessionData.bSelective)
			{
				return false;
			}
			if (exercise.bOpticFlow && !sessionData.bOpticFlow)
			{
				return false;
			}
			if (exercise.bDynamic && !sessionData.bDynamic)
			{
				return false;
			}
			// Trial modes match by case-insensitive substring, so an exercise mode containing
			// "Overload" needs "overload" somewhere in the session's mode.
			if (exercise.sTrialMode.ToLower().Contains("overload") && !sessionData.sTrialMode.ToLower().Contains("overload"))
			{
				return false;
			}
			if (exercise.sTrialMode.ToLower().Contains("stamina") && !sessionData.sTrialMode.ToLower().Contains("stamina"))
			{
				return false;
			}
			if (exercise.sTrialMode.ToLower().Contains("fixedadaptivemini") && !sessionData.sTrialMode.ToLower().Contains("fixedadaptivemini"))
			{
				return false;
			}
			// Numeric features only need to be nonzero in the session, not equal to the exercise's
			// value.
			if (exercise.fBeamSpeed > 0f && sessionData.fBeamSpeed == 0f)
			{
				return false;
			}
			if (exercise.iStroopWordCount > 0 && sessionData.iStroopWordCount == 0)
			{
				return false;
			}
			if (exercise.iMathOpCount > 0 && sessionData.iMathOpCount == 0)
			{
				return false;
			}
			if (exercise.iReactExposure > 0 && sessionData.iReactExposure == 0)
			{
				return false;
			}
			if (exercise.iImpulseExposure > 0 && sessionData.iImpulseExposure == 0)
			{
				return false;
			}
			if (exercise.iMemoryCount > 0 && sessionData.iMemoryCount == 0)
			{
				return false;
			}
			return !(exercise.iDistractionExposure > 0 && sessionData.iDistractionExposure == 0);
		};
	}
}
