// Stand-in for the UnityRandom asset (UnityRandom, URandom.ShuffleBagCollection<T>): a seeded generator of its own
// (splitmix64 seeding, xorshift64*), the same sequence for the same seed on every machine.
// Range(float, float) is inclusive of both ends; Range(int, int) excludes the maximum.
using System;
using System.Collections.Generic;

namespace URandom
{
	// Draws the items in a random order without repeats; when all are drawn it starts a new round.
	public class ShuffleBagCollection<T>
	{
		readonly List<T> items;
		readonly UnityRandom random;
		int left;

		internal ShuffleBagCollection(IEnumerable<T> items, UnityRandom random)
		{
			this.items = new List<T>(items);
			this.random = random;
		}

		public T Next()
		{
			if (items.Count == 0) throw new InvalidOperationException("The shuffle bag is empty");
			if (left == 0) left = items.Count;
			int pick = random.Range(0, left);
			T item = items[pick];
			left--;
			items[pick] = items[left];
			items[left] = item;
			return item;
		}
	}
}

public class UnityRandom
{
	const int DefaultSeed = 0;  // the seed of Instance: runs stay repeatable
	static UnityRandom instance;
	ulong state;

	public static UnityRandom Instance { get { return instance ?? (instance = new UnityRandom(DefaultSeed)); } }

	public UnityRandom(int seed) : this((long)seed) { }

	public UnityRandom(long seed)
	{
		ulong z = unchecked((ulong)seed + 0x9E3779B97F4A7C15UL);
		z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
		z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
		state = z ^ (z >> 31);
		if (state == 0) state = 0x2545F4914F6CDD1DUL;
	}

	ulong NextBits()
	{
		state ^= state >> 12;
		state ^= state << 25;
		state ^= state >> 27;
		return unchecked(state * 0x2545F4914F6CDD1DUL);
	}

	// A float in [min, max], both ends included.
	public float Range(float min, float max)
	{
		double unit = (NextBits() >> 11) / (double)((1UL << 53) - 1);
		return (float)(min + (max - min) * unit);
	}

	// An int in [min, max); min when the range is empty.
	public int Range(int min, int max)
	{
		if (max <= min) return min;
		return (int)(min + (long)(NextBits() % (ulong)((long)max - min)));
	}

	public URandom.ShuffleBagCollection<float> ShuffleBag(float[] values)
	{
		return new URandom.ShuffleBagCollection<float>(values, this);
	}
}
