// Stand-in for Akavache's IBlobCache (with its object helpers): only the calls the app makes.
using System;
using System.Collections.Generic;
using System.Reactive;

namespace Akavache
{
	public interface IBlobCache
	{
		IObservable<Unit> InsertObject<T>(string key, T value);

		/// <summary>Gives the object under the key; the observable fails with KeyNotFoundException when there is none.</summary>
		IObservable<T> GetObject<T>(string key);

		/// <summary>Gives every object that was inserted as a T.</summary>
		IObservable<IEnumerable<T>> GetAllObjects<T>();

		IObservable<Unit> Invalidate(string key);

		IObservable<Unit> Flush();
	}
}
