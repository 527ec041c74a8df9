// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech, not served here): the
// Audio and PronunciationAssessment namespaces the callers import; nothing in them is used.
namespace Microsoft.CognitiveServices.Speech.Audio { }
namespace Microsoft.CognitiveServices.Speech.PronunciationAssessment { }
