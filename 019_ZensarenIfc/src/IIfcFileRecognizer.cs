/*
 * Declares a contract that processes a StepFile for one storey and yields integers.
 */
namespace Zensaren.Ifc;
public interface IIfcFileRecognizer
{
    public System.Collections.Generic.IEnumerable<int> Recognize(Zensaren.Model.IEdit edit, StepFile file, string storeyId, Zensaren.Platform.RecognitionContext ctx);
}
