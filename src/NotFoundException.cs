namespace Oblatix.ManicTime.Server;

/// <summary>
/// The requested entity does not exist.
/// </summary>
public class NotFoundException(string message) : Exception(message);
