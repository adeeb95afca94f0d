using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>One question of a quiz: its text, the options and the index of the right one.</summary>
    public class QuizQuestion
    {
        public string text { get; set; }
        public List<string> options { get; set; } = new List<string>();
        public int correct { get; set; }
    }

    /// <summary>
    /// A quiz (config/quizzes/*.json of any domain, one quiz or an array a file). The score (right
    /// answers) is stored in the player's watched attribute scoreAttribute; reaching passScore
    /// (default: every question) runs passActions, else failActions (action strings).
    /// </summary>
    public class QuizDef
    {
        public string id { get; set; }
        public string title { get; set; }
        public List<QuizQuestion> questions { get; set; } = new List<QuizQuestion>();
        public string scoreAttribute { get; set; }
        public int passScore { get; set; } = -1;
        public string passActions { get; set; }
        public string failActions { get; set; }

        public int RequiredScore => passScore < 0 ? questions.Count : passScore;
    }

    /// <summary>
    /// Runs quizzes: the "showquiz" quest action (and the private shop's survey) start one for a
    /// player; the server sends each question on the quest channel, takes the chosen option back
    /// (SubmitQuizAnswerMessage), counts the right answers and at the end stores the score and
    /// runs the pass or fail actions. The client shows the questions in QuizDialogGui.
    /// </summary>
    public class QuizSystem : ModSystem
    {
        private class Run
        {
            public QuizDef Quiz;
            public int Index;
            public int Score;
            public bool VisualClose;
        }

        private ICoreServerAPI sapi;
        private ICoreClientAPI capi;
        private QuizDialogGui dialog;
        private readonly Dictionary<string, QuizDef> quizzes = new Dictionary<string, QuizDef>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Run> runs = new Dictionary<string, Run>();

        public IReadOnlyDictionary<string, QuizDef> Quizzes => quizzes;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            LoadQuizzes(api);
            api.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel)?
                .SetMessageHandler<SubmitQuizAnswerMessage>(OnAnswer);
            QuestSystemCache.Get(api)?.RegistryService?.RegisterAction("showquiz", new ShowQuizAction());
            api.Event.PlayerDisconnect += p => runs.Remove(p.PlayerUID);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel)?
                .SetMessageHandler<ShowQuizMessage>(OnShowQuiz);
        }

        private void LoadQuizzes(ICoreAPI api)
        {
            foreach (var asset in api.Assets.GetMany("config/quizzes"))
            {
                try
                {
                    var token = JToken.Parse(asset.ToText());
                    foreach (var t in token is JArray arr ? arr.ToList() : new List<JToken> { token })
                    {
                        var quiz = t.ToObject<QuizDef>();
                        if (!string.IsNullOrWhiteSpace(quiz?.id) && quiz.questions?.Count > 0) quizzes[quiz.id] = quiz;
                    }
                }
                catch (Exception ex)
                {
                    api.Logger.Error("[vsquest] Quiz file {0} could not be read: {1}", asset.Location, ex.Message);
                }
            }
        }

        /// <summary>Starts (or restarts) the quiz for the player and sends the first question; false when there is no such quiz.</summary>
        public bool StartQuiz(ICoreServerAPI api, IServerPlayer player, string quizId, bool visualClose)
        {
            if (player == null || string.IsNullOrWhiteSpace(quizId)) return false;
            if (!quizzes.TryGetValue(quizId, out var quiz))
            {
                QuestLog.Warning("quests/quest-events", "[QuizSystem] Unknown quiz '{0}'.", quizId);
                return false;
            }
            var run = new Run { Quiz = quiz, VisualClose = visualClose };
            runs[player.PlayerUID] = run;
            Send(player, run);
            return true;
        }

        private void OnAnswer(IServerPlayer player, SubmitQuizAnswerMessage msg)
        {
            if (player == null || msg == null) return;
            if (!runs.TryGetValue(player.PlayerUID, out var run) || !string.Equals(run.Quiz.id, msg.QuizId, StringComparison.OrdinalIgnoreCase))
            {
                // A retry after the end starts the quiz again; any other stray answer is ignored.
                if (msg.Retry) StartQuiz(sapi, player, msg.QuizId, false);
                return;
            }
            if (msg.Retry) { StartQuiz(sapi, player, msg.QuizId, run.VisualClose); return; }

            var question = run.Quiz.questions[run.Index];
            if (msg.SelectedOption == question.correct) run.Score++;
            run.Index++;
            if (run.Index < run.Quiz.questions.Count) { Send(player, run); return; }

            runs.Remove(player.PlayerUID);
            bool passed = run.Score >= run.Quiz.RequiredScore;
            var watched = player.Entity?.WatchedAttributes;
            if (watched != null && !string.IsNullOrWhiteSpace(run.Quiz.scoreAttribute))
            {
                watched.SetInt(run.Quiz.scoreAttribute, run.Score);
                watched.MarkPathDirty(run.Quiz.scoreAttribute);
            }
            Send(player, run, finished: true, passed: passed);
            ActionStringExecutor.Execute(sapi, null, player, passed ? run.Quiz.passActions : run.Quiz.failActions);
        }

        private void Send(IServerPlayer player, Run run, bool finished = false, bool passed = false)
        {
            var q = finished ? null : run.Quiz.questions[run.Index];
            sapi.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel)?.SendPacket(new ShowQuizMessage
            {
                QuizId = run.Quiz.id,
                Title = run.Quiz.title ?? run.Quiz.id,
                QuestionIndex = run.Index,
                QuestionCount = run.Quiz.questions.Count,
                Question = q?.text,
                Options = q?.options?.ToArray(),
                Finished = finished,
                Score = run.Score,
                Passed = passed,
                VisualClose = run.VisualClose
            }, player);
        }

        private void OnShowQuiz(ShowQuizMessage msg)
        {
            if (msg == null) return;
            if (msg.Finished && msg.VisualClose)
            {
                dialog?.TryClose();
                capi.ShowChatMessage(Lang.Get(msg.Passed ? "brinevan:quiz-passed" : "brinevan:quiz-failed", msg.Score, msg.QuestionCount));
                return;
            }
            if (dialog == null) dialog = new QuizDialogGui(capi, SendAnswer);
            dialog.Show(msg);
        }

        private void SendAnswer(string quizId, int option, bool retry)
        {
            capi.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel)?.SendPacket(new SubmitQuizAnswerMessage { QuizId = quizId, SelectedOption = option, Retry = retry });
        }
    }
}
