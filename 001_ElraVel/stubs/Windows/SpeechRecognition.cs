// Stand-in for Windows.Media.SpeechRecognition, the Windows dictation recognizer
// that Untertitel.cs uses for live subtitles. There is no microphone and no
// recognizer here: the recognizer compiles, starts and runs, but hears nothing.
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Globalization;

namespace Windows.Media.SpeechRecognition
{
    public enum SpeechRecognitionResultStatus { Success, TopicLanguageNotSupported, GrammarLanguageMismatch, GrammarCompilationFailure, AudioQualityFailure, UserCanceled, Unknown, TimeoutExceeded, PauseLimitExceeded, NetworkFailure, MicrophoneUnavailable }
    public enum SpeechRecognitionConfidence { High, Medium, Low, Rejected }
    public enum SpeechRecognitionScenario { WebSearch, Dictation, FormFilling }

    public interface ISpeechRecognitionConstraint { }

    public sealed class SpeechRecognitionTopicConstraint : ISpeechRecognitionConstraint
    {
        public SpeechRecognitionTopicConstraint(SpeechRecognitionScenario scenario, string topicHint) { }
    }

    public sealed class SpeechRecognitionCompilationResult
    {
        internal SpeechRecognitionCompilationResult(SpeechRecognitionResultStatus status) { Status = status; }
        public SpeechRecognitionResultStatus Status { get; private set; }
    }

    public sealed class SpeechRecognitionHypothesis { public string Text { get; internal set; } }
    public sealed class SpeechRecognitionHypothesisGeneratedEventArgs { public SpeechRecognitionHypothesis Hypothesis { get; internal set; } }

    public sealed class SpeechRecognitionResult
    {
        public SpeechRecognitionResultStatus Status { get; internal set; }
        public SpeechRecognitionConfidence Confidence { get; internal set; }
        public string Text { get; internal set; }
    }

    public sealed class SpeechContinuousRecognitionResultGeneratedEventArgs { public SpeechRecognitionResult Result { get; internal set; } }
    public sealed class SpeechContinuousRecognitionCompletedEventArgs { public SpeechRecognitionResultStatus Status { get; internal set; } }

    public sealed class SpeechContinuousRecognitionSession
    {
        public TimeSpan AutoStopSilenceTimeout { get; set; }
        public event EventHandler<SpeechContinuousRecognitionResultGeneratedEventArgs> ResultGenerated;
        public event EventHandler<SpeechContinuousRecognitionCompletedEventArgs> Completed;

        public IAsyncAction StartAsync() { return new Erledigt<bool>(true); }

        public IAsyncAction StopAsync()
        {
            var fertig = Completed;
            if (fertig != null) fertig(this, new SpeechContinuousRecognitionCompletedEventArgs { Status = SpeechRecognitionResultStatus.UserCanceled });
            return new Erledigt<bool>(true);
        }
    }

    public sealed class SpeechRecognizer : IDisposable
    {
        public SpeechRecognizer(Language language) { CurrentLanguage = language; }

        public static IReadOnlyList<Language> SupportedTopicLanguages { get { return new[] { SystemSpeechLanguage }; } }
        public static Language SystemSpeechLanguage { get { return new Language(System.Globalization.CultureInfo.CurrentUICulture.Name); } }

        public Language CurrentLanguage { get; private set; }
        public IList<ISpeechRecognitionConstraint> Constraints { get; } = new List<ISpeechRecognitionConstraint>();
        public SpeechContinuousRecognitionSession ContinuousRecognitionSession { get; } = new SpeechContinuousRecognitionSession();
        public event EventHandler<SpeechRecognitionHypothesisGeneratedEventArgs> HypothesisGenerated;

        public IAsyncOperation<SpeechRecognitionCompilationResult> CompileConstraintsAsync()
        {
            return new Erledigt<SpeechRecognitionCompilationResult>(new SpeechRecognitionCompilationResult(SpeechRecognitionResultStatus.Success));
        }

        public void Dispose() { }
    }
}

// Named in using directives only (StudioFenster.StatistikUndTexte.cs); nothing of it is called.
namespace Windows.Media.SpeechSynthesis { }
