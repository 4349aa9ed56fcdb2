/*
 * Base command: construction stamps a new Guid and SystemTime's current UTC time.
 */
namespace Obratia.Stanza.Domain;

public abstract class Command
{
	internal Guid Id { get; }

	internal DateTime Timestamp { get; }

	protected Command()
	{
		Id = Guid.NewGuid();
		Timestamp = SystemTime.UtcNow;
	}
}
