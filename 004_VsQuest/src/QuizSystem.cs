/*
 * Runs multiple-choice quizzes and surveys for players over a network channel. The server loads
 * quiz definitions from JSON assets, keeps each player's progress in memory, sends one question at
 * a time and scores each submitted answer. The client shows a dialog per received message; a
 * button press sends the answer and closes it, so the server's reply opens the next dialog. After
 * the last answer, the score goes to watched player attributes, matching private shops may grant
 * their survey bonus, and a finished message is sent. StartServer must run before StartQuiz,
 * because sending uses the API it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>One quiz of config/quizzes (a file holds one quiz or an array of them).</summary>
    public class QuizDefinition
    {
        /// <summary>
        /// Lookup key for the quiz; quizzes with a blank id are dropped on load, and a later one
        /// with the same id in any letter case replaces the earlier.
        /// </summary>
        public string id;
        public List<QuizQuestion> questions = new List<QuizQuestion>();
        /// <summary>Player attribute (watched) that receives the score when the quiz is finished.</summary>
        public string resultAttribute;
        /// <summary>Score needed to pass; 0 means every question.</summary>
        public int passScore;
    }

    public class QuizQuestion
    {
        public string textLangKey;
        public List<string> options = new List<string>();
        /// <summary>Index of the right option; -1 (a survey question) counts every answer.</summary>
        public int correctOption = -1;
    }

    /// <summary>Server → client: the next question, or (Finished) the result.</summary>
    [ProtoContract]
    public class ShowQuizQuestionMessage
    {
        [ProtoMember(1)] public string QuizId { get; set; }
        [ProtoMember(2)] public int QuestionIndex { get; set; }
        [ProtoMember(3)] public int QuestionCount { get; set; }
        [ProtoMember(4)] public string TextLangKey { get; set; }
        [ProtoMember(5)] public string[] OptionLangKeys { get; set; }
        [ProtoMember(6)] public bool VisualClose { get; set; }
        [ProtoMember(7)] public bool Finished { get; set; }
        [ProtoMember(8)] public int Score { get; set; }
        [ProtoMember(9)] public bool Passed { get; set; }
    }

    /// <summary>
    /// Quizzes and surveys: asks a quiz's questions one at a time on channel "brinevan:quiz",
    /// counts the answers, and at the end writes the score to the quiz's result attribute and to
    /// the survey attribute of every private shop that names the quiz (granting its survey bonus
    /// once passed).
    /// </summary>
    public class QuizSystem
    {
        public const string ChannelName = "brinevan:quiz";

        private readonly QuestSystem questSystem;
        private ICoreServerAPI sapi;
        private readonly Dictionary<string, QuizDefinition> quizzes = new Dictionary<string, QuizDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per player UID: quiz id, index of the question awaiting an answer, score so far and the
        /// visualClose flag. StartQuiz overwrites the entry and the last answer removes it.
        /// </summary>
        private readonly Dictionary<string, (string quizId, int index, int score, bool visualClose)> running = new Dictionary<string, (string, int, int, bool)>();

        public QuizSystem(QuestSystem questSystem) { this.questSystem = questSystem; }

        public IReadOnlyDictionary<string, QuizDefinition> Quizzes => quizzes;

        /// <summary>
        /// Registers the two message types in the same order as the server registration in
        /// StartServer.
        /// </summary>
        private static IClientNetworkChannel RegisterTypes(IClientNetworkChannel ch) => ch.RegisterMessageType<ShowQuizQuestionMessage>().RegisterMessageType<SubmitQuizAnswerMessage>();

        public void StartServer(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            foreach (var asset in sapi.Assets.GetMany("config/quizzes"))
            {
                try
                {
                    var token = JToken.Parse(asset.ToText());
                    // An array root yields each element as a quiz and any other root is read as
                    // one quiz. A failure logs and skips the rest of that file, but quizzes
                    // already added from it stay.
                    foreach (var t in token is JArray arr ? arr.ToList() : new List<JToken> { token })
                    {
                        var quiz = t.ToObject<QuizDefinition>();
                        if (!string.IsNullOrWhiteSpace(quiz?.id)) quizzes[quiz.id] = quiz;
                    }
                }
                catch (Exception ex) { sapi.Logger.Error("[vsquest] Quiz file {0} could not be read: {1}", asset.Location, ex.Message); }
            }
            sapi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<ShowQuizQuestionMessage>()
                .RegisterMessageType<SubmitQuizAnswerMessage>()
                .SetMessageHandler<SubmitQuizAnswerMessage>(OnAnswer);
        }

        public void StartClient(ICoreClientAPI capi)
        {
            RegisterTypes(capi.Network.RegisterChannel(ChannelName))
                .SetMessageHandler<ShowQuizQuestionMessage>(msg => QuizDialogGui.Show(capi, msg));
        }

        /// <summary>Starts (or restarts) the quiz for the player and sends its first question; false for an unknown or empty quiz.</summary>
        public bool StartQuiz(ICoreServerAPI sapi, IServerPlayer player, string quizId, bool visualClose)
        {
            // An unknown id (matched ignoring case) or a quiz without questions returns false and
            // leaves any running state untouched.
            if (player == null || quizId == null || !quizzes.TryGetValue(quizId, out var quiz) || quiz.questions.Count == 0) return false;
            // Overwriting the entry restarts any quiz already in progress, even a different one,
            // at question 0 with score 0.
            running[player.PlayerUID] = (quiz.id, 0, 0, visualClose);
            SendQuestion(player, quiz, 0, visualClose);
            return true;
        }

        private void SendQuestion(IServerPlayer player, QuizDefinition quiz, int index, bool visualClose)
        {
            // The index is in range here: callers pass 0 to a non-empty quiz or a next index that
            // is below the question count.
            var q = quiz.questions[index];
            sapi.Network.GetChannel(ChannelName).SendPacket(new ShowQuizQuestionMessage
            {
                QuizId = quiz.id, QuestionIndex = index, QuestionCount = quiz.questions.Count,
                TextLangKey = q.textLangKey, OptionLangKeys = q.options.ToArray(), VisualClose = visualClose
            }, player);
        }

        private void OnAnswer(IServerPlayer player, SubmitQuizAnswerMessage msg)
        {
            // An answer counts only if the player has a running quiz with the same id, ignoring
            // case, and that quiz is still loaded; answers from other quizzes' dialogs are
            // dropped.
            if (player == null || msg == null || !running.TryGetValue(player.PlayerUID, out var state)
                || !string.Equals(state.quizId, msg.QuizId, StringComparison.OrdinalIgnoreCase)
                || !quizzes.TryGetValue(state.quizId, out var quiz))
                return;
            // A retry starts over from the first question and keeps the visualClose flag chosen at
            // the start.
            if (msg.Retry) { StartQuiz(sapi, player, quiz.id, state.visualClose); return; }

            var question = quiz.questions[state.index];
            // An option outside the question's list is ignored without advancing or scoring.
            if (msg.SelectedOption < 0 || msg.SelectedOption >= question.options.Count) return;
            // With correctOption 2, answer 2 adds 1 and answer 0 adds 0; with correctOption -1,
            // any valid answer adds 1.
            int score = state.score + (question.correctOption < 0 || question.correctOption == msg.SelectedOption ? 1 : 0);
            int next = state.index + 1;
            if (next < quiz.questions.Count)
            {
                running[player.PlayerUID] = (quiz.id, next, score, state.visualClose);
                SendQuestion(player, quiz, next, state.visualClose);
                return;
            }
            // Removing the entry before Finish means later answers for this quiz are ignored.
            running.Remove(player.PlayerUID);
            Finish(player, quiz, score, state.visualClose);
        }

        private void Finish(IServerPlayer player, QuizDefinition quiz, int score, bool visualClose)
        {
            // With passScore 0 and 5 questions, 5 are needed; with passScore 3, 3 are needed. A
            // passScore above the question count can never be reached.
            int needed = quiz.passScore > 0 ? quiz.passScore : quiz.questions.Count;
            bool passed = score >= needed;
            var attrs = player.Entity.WatchedAttributes;
            // Shops are matched on surveyQuizId ignoring case; without a PrivateShopSystem the
            // list is empty and only the result attribute is written.
            var shops = questSystem.PrivateShopSystem?.Shops.Values
                .Where(s => string.Equals(s.surveyQuizId, quiz.id, StringComparison.OrdinalIgnoreCase)).ToList() ?? new List<VsQuest.Systems.PrivateShop.PrivateShopConfig>();
            // Blank keys are skipped, and Distinct writes a key shared by several shops or by the
            // quiz only once; MarkPathDirty flags it so the watched attribute is synced.
            foreach (var key in shops.Select(s => s.surveyAttribute).Append(quiz.resultAttribute).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct())
            {
                attrs.SetInt(key, score);
                attrs.MarkPathDirty(key);
            }
            foreach (var shop in shops)
            {
                // Checked after the score is written, so HasPassedSurvey sees the new value; the
                // bonus call is skipped if there is no network handler.
                if (questSystem.PrivateShopSystem.HasPassedSurvey(shop, player))
                    questSystem.PrivateShopNetworkHandler?.GrantSurveyBonusIfNeeded(player, shop);
            }
            // Sent even when visualClose is false; the client then only closes its open quiz
            // dialogs and shows nothing.
            sapi.Network.GetChannel(ChannelName).SendPacket(new ShowQuizQuestionMessage
            {
                QuizId = quiz.id, QuestionCount = quiz.questions.Count, Finished = true, Score = score, Passed = passed, VisualClose = visualClose
            }, player);
        }
    }

    /// <summary>Client dialog of one quiz question (an answer button per option) or of the quiz's result.</summary>
    public class QuizDialogGui : GuiDialog
    {
        private readonly ShowQuizQuestionMessage message;

        public override string ToggleKeyCombinationCode => null;

        public ShowQuizQuestionMessage Message => message;

        public QuizDialogGui(ICoreClientAPI capi, ShowQuizQuestionMessage message) : base(capi)
        {
            this.message = message;
            Compose();
        }

        public static void Show(ICoreClientAPI capi, ShowQuizQuestionMessage message)
        {
            // Closing every open quiz dialog first keeps at most one on screen.
            foreach (var open in capi.Gui.OpenedGuis.OfType<QuizDialogGui>().ToList()) open.TryClose();
            // A result without visualClose stops here, after the question dialog has been closed.
            if (message.Finished && !message.VisualClose) return;
            new QuizDialogGui(capi, message).TryOpen();
        }

        private void Compose()
        {
            const double width = 440;
            double y = 30;
            var bgBounds = ElementBounds.Fill.WithFixedPadding(10);
            var composer = capi.Gui.CreateCompo("vsquest-quiz", ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(LocalizationUtils.GetSafe("brinevan:quiz-title"), () => TryClose())
                .BeginChildElements(bgBounds);
            if (message.Finished)
            {
                string key = message.Passed ? "brinevan:quiz-passed" : "brinevan:quiz-failed";
                // The result text gets the score and question count as format arguments, for
                // example 3 and 5.
                composer.AddStaticText(LocalizationUtils.GetSafe(key, message.Score, message.QuestionCount), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, width, 24), "result");
                y += 30;
                // A retry button appears only on a failed result.
                if (!message.Passed)
                    composer.AddSmallButton(LocalizationUtils.GetSafe("brinevan:quiz-retry"), () => Send(0, true), ElementBounds.Fixed(0, y, 160, 24), EnumButtonStyle.Normal, "retry");
            }
            else
            {
                // The counter is 1-based: index 2 of 5 questions shows "3/5".
                composer.AddStaticText($"{message.QuestionIndex + 1}/{message.QuestionCount}  " + LocalizationUtils.GetSafe(message.TextLangKey ?? ""), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, width, 40), "question");
                y += 46;
                var options = message.OptionLangKeys ?? new string[0];
                for (int i = 0; i < options.Length; i++)
                {
                    // Copying the loop variable gives each button's callback its own option index.
                    int option = i;
                    // Buttons are lettered A, B, C in option order, and each one sends its
                    // option's index.
                    composer.AddSmallButton($"{(char)('A' + i)}. " + LocalizationUtils.GetSafe(options[i]), () => Send(option, false), ElementBounds.Fixed(0, y, width, 24), EnumButtonStyle.Normal, "option-" + i);
                    y += 28;
                }
            }
            SingleComposer = composer.EndChildElements().Compose();
        }

        /// <summary>Sends the chosen option (or a retry) and closes; the server answers with the next question or the result.</summary>
        public bool Send(int option, bool retry)
        {
            // The dialog closes right after sending; the server's reply brings the next question
            // or the result.
            capi.Network.GetChannel(QuizSystem.ChannelName).SendPacket(new SubmitQuizAnswerMessage { QuizId = message.QuizId, SelectedOption = option, Retry = retry });
            TryClose();
            return true;
        }
    }
}
