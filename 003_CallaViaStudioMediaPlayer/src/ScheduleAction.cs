/*
 * Enumerates three scheduling outcomes: Present, Wait and Hold.
 */
namespace CallaVia.Studio.MediaPlayer;

public enum ScheduleAction { Present, Wait, Hold }
