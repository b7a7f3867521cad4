/*
 * The size, position, mask, sample and wipe values of a key that KeyLayoutCanvas draws. The sample
 * and wipe members are null for key types that have none.
 */
namespace PelbeVel;

public interface IKeyLayout
{
    AudioParam Size { get; }
    AudioParam XPosition { get; }
    AudioParam YPosition { get; }
    AudioToggle? Resize { get; }
    AudioToggle MaskEnable { get; }
    AudioParam MaskHStart { get; }
    AudioParam MaskHEnd { get; }
    AudioParam MaskVStart { get; }
    AudioParam MaskVEnd { get; }
    AudioToggle? SampleEnable { get; }
    AudioParam? SampleX { get; }
    AudioParam? SampleY { get; }
    AudioParam? WipeX { get; }
    AudioParam? WipeY { get; }
}
