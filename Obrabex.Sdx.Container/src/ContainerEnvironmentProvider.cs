/*
 * Exposes the container's environment services (clock, random secret generation, node and memory
 * limits) as settable properties. The constructor seeds them from DefaultEnvironment, so only
 * overrides need setting. The explicit interface methods invoke the delegates directly, so setting
 * either delegate to null makes later calls throw NullReferenceException.
 */
using System;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Details;

namespace Obrabex.Sdx.Container
{
	public class ContainerEnvironmentProvider : IEnvironmentProvider
	{
		// A place to store defaults
		private readonly DefaultEnvironment _def = new DefaultEnvironment();

		public ContainerEnvironmentProvider()
		{
			//defaults from DefaultEnvironment...
			MaxDirectoryNodes = _def.MaxDirectoryNodes;
			// The method-group conversion binds to the _def instance, so the default delegates
			// keep that object alive.
			GetCurrentTimeUtc = _def.GetCurrentTimeUtc;
			GenerateRandom = _def.GenerateRandom;
			MaxMemoryBuffer = _def.MaxMemoryBuffer;
		}

		public Func<DateTime> GetCurrentTimeUtc { get; set; }

		public Func<int, Secret> GenerateRandom { get; set; }

		DateTime IEnvironmentProvider.GetCurrentTimeUtc()
		{
			return GetCurrentTimeUtc();
		}

		Secret IEnvironmentProvider.GenerateRandom(int byteLength)
		{
			return GenerateRandom(byteLength);
		}

		public ulong MaxDirectoryNodes { get; set; }

		public long MaxMemoryBuffer { get; set; }
	}
}
