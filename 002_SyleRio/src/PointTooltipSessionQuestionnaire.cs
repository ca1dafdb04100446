/*
 * Extends the session tooltip with the session's questionnaire answers and user comment. After the
 * base labels are filled, the session is found by the point's index and its answers are matched to
 * question definitions by instance. The comment is then placed above or below, depending on
 * whether any answer is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChartAndGraph;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PointTooltipSessionQuestionnaire : PointTooltipSession {
	public GameObject Separator;
	[Header("Questionnaire")]
	public GameObject QuestionnaireSection;
	public TMP_Text[] QuestionnaireTexts;
	[Header("Comment")]
	public GameObject CommentSectionTop;
	public TMP_Text CommentTextTop;
	public GameObject CommentSectionBottom;
	public TMP_Text CommentTextBottom;

	public override void FillTooltip(PopulateGraphSession.SessionPointData PointData)
	{
		base.FillTooltip(PointData);

		// Questionnaire results are keyed by the trimmed session ID; sessionQ stays null when the
		// session has none, leaving the answer list empty.
		var sessionData = Singleton<DataManager>.Instance.SessionsData.Sessions[PointData.Index];
		var sessionId = sessionData.SessionID.Trim();
		var sessionQ = Singleton<DataManager>.Instance.AllEadResults.Data.Sessions.FirstOrDefault(s => s.Instance == sessionId);

		var questions = new List<EADResultQuestionItem>();
		if (sessionQ != null)
		{
			for (int i = 0; i < sessionQ.Questions.Length; i++)
			{
				var questionTitle = Singleton<DataManager>.Instance.AllEadResults.Data.Questions.FirstOrDefault(q => q.Instance == sessionQ.Questions[i].Instance);
				// Only answers whose question has a non-blank short title and whose answer text is
				// non-blank are kept.
				if (!string.IsNullOrWhiteSpace(questionTitle.TitleShort.GetCurrentLangText()) && !string.IsNullOrWhiteSpace(sessionQ.Questions[i].Answer)) {
					questions.Add(sessionQ.Questions[i]);
				}
			}
		}

		// Only as many answers as there are labels are shown; the remaining labels are hidden.
		var questionIndex = Math.Min(questions.Count, QuestionnaireTexts.Length);
		for (int i = questionIndex; i < QuestionnaireTexts.Length; i++) QuestionnaireTexts[i].gameObject.SetActive(false);

		if (questionIndex > 0) {
			for (int i = 0; i < questionIndex; i++) {
				var question = Singleton<DataManager>.Instance.AllEadResults.Data.Questions.FirstOrDefault(q => q.Instance == questions[i].Instance);
				var answer = questions[i].Answer;
				if (question.Type == "select" || question.Type == "list") {
					// Select and list answers store a zero-based index while items use a one-based
					// Sequence, so "2" shows the item with Sequence 3; a non-number or an
					// unmatched index shows the raw answer.
					if (int.TryParse(answer, out var listIndex)) {
						var item = question.Items.FirstOrDefault(a => a.Sequence == listIndex + 1);
						if (item != null) answer = item.Text.GetCurrentLangText();
					}
				}

				QuestionnaireTexts[i].text = question.TitleShort.GetCurrentLangText() + ":  <b>" + answer + " " + question.Unit.GetCurrentLangText() + "</b>";
				QuestionnaireTexts[i].gameObject.SetActive(true);
			}

			QuestionnaireSection.SetActive(true);
		}
		else {
			QuestionnaireSection.SetActive(false);
		}

		// The comment goes below the answers when any are shown, otherwise into the top slot; the
		// separator appears if either is present.
		if (!string.IsNullOrWhiteSpace(sessionData.sComment)) {
			if (questionIndex > 0) {
				CommentTextBottom.text = sessionData.sComment;
				CommentSectionBottom.SetActive(true);
				CommentSectionTop.SetActive(false);
			}
			else {
				CommentTextTop.text = sessionData.sComment;
				CommentSectionTop.SetActive(true);
				CommentSectionBottom.SetActive(false);
			}
		}
		else {
			CommentSectionTop.SetActive(false);
			CommentSectionBottom.SetActive(false);
		}

		Separator.SetActive(questionIndex > 0 || !string.IsNullOrWhiteSpace(sessionData.sComment));
	}
}
