/*
 * Choices for GameLog's outputWay; the tests use FILE to get a log file.
 */
namespace GameLoader
{
    public enum LogOutputWay
    {
        CONSLE,
        FILE,
        ALL
    }
}
