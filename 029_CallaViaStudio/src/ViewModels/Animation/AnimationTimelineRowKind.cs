/*
 * Kinds of row shown in the animation timeline.
 */
namespace CallaVia.Studio.ViewModels.Animation;

public enum AnimationTimelineRowKind { Element, Entry, Property, Folder }
