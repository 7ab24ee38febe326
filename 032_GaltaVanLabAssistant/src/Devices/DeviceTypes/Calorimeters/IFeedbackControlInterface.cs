/*
 * Switches to controlled feedback, reports stability and manages the feedback baseline. The
 * FeedbackBaseline returned by EndFitFeedbackBaseline is the same type that SetFeedbackBaseline
 * and SetFeedbackAgitation take.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  public interface IFeedbackControlInterface
  {
    void UseControlledFeedback();
    bool IsUsingControlledFeedback();
    bool IsStable { get; }

    void BeginFitFeedbackBaseline();
    FeedbackBaseline EndFitFeedbackBaseline(bool zeroPMeasured);

    void SetFeedbackAgitation(double agitation, FeedbackBaseline baseline);

    void SetFeedbackBaseline(FeedbackBaseline baseline);
  }
}
