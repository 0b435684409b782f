/*
 * Something pressed again on a timer, such as a TimedKey; nothing calls a member through it yet.
 */
namespace DrataVel.Services;

public interface ITimedCast { }
