/*
 * Issues and tracks entity ids on the authoritative side, each made of an epoch, a slot index and
 * a generation, and reads a horde setting from an environment variable.
 * AuthoritativeEntityRegistry keeps one Slot per index in a growing list and a queue of despawned
 * indexes. TryAllocate reuses a queued slot before adding a new one, and Despawn puts a slot back
 * on the queue. Lookups check epoch, index range and generation, so an id resolves only until its
 * slot is despawned and reissued. Metadata values are built from slot state on each read, so
 * callers never get the mutable Slot.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Lanmera.Networking
{
	/// <summary>
	/// Immutable snapshot of one slot. Equality compares all four values, so the same id with a
	/// changed lifecycle compares unequal.
	/// </summary>
	public readonly struct AuthoritativeEntityMetadata : IEquatable<AuthoritativeEntityMetadata>
	{
		internal AuthoritativeEntityMetadata(EntityId id, AuthoritativeEntityKind kind, EntityOwner owner, EntityLifecycleState lifecycle)
		{
			Id=id; Kind=kind; Owner=owner; Lifecycle=lifecycle;
		}
		public EntityId Id { get; }
		public AuthoritativeEntityKind Kind { get; }
		public EntityOwner Owner { get; }
		public EntityLifecycleState Lifecycle { get; }
		public bool Equals(AuthoritativeEntityMetadata other) => Id==other.Id && Kind==other.Kind && Owner==other.Owner && Lifecycle==other.Lifecycle;
		public override bool Equals(object obj) => obj is AuthoritativeEntityMetadata other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(Id,(byte)Kind,Owner,(byte)Lifecycle);
		public static bool operator ==(AuthoritativeEntityMetadata left, AuthoritativeEntityMetadata right) => left.Equals(right);
		public static bool operator !=(AuthoritativeEntityMetadata left, AuthoritativeEntityMetadata right) => !left.Equals(right);
	}

/// <summary>
/// Dense unboxed authoritative entity registry. Ordinary slots recycle in ascending queue order. Once a
/// generation would overflow, the slot transitions directly to Retired and is never re-queued.
/// </summary>
	public sealed class AuthoritativeEntityRegistry
	{
		public const int DefaultMaximumCapacity = 1000000;
		/// <summary>
		/// Indexed by EntityId.Index. Slots are only appended, never removed, so an index stays
		/// bound to one slot for the registry's lifetime.
		/// </summary>
		private readonly List<Slot> _slots = new List<Slot>();
		/// <summary>
		/// Holds only indexes of Despawned slots whose generation is below uint.MaxValue;
		/// TryAllocate checks this on every dequeue.
		/// </summary>
		private readonly Queue<uint> _freeSlots = new Queue<uint>();
		private readonly int _maximumCapacity;
		private sealed class Slot { public uint Generation; public AuthoritativeEntityKind Kind; public EntityOwner Owner; public EntityLifecycleState Lifecycle; }
		public AuthoritativeEntityRegistry(ulong epoch, int maximumCapacity = DefaultMaximumCapacity)
		{
			// A nonzero epoch lets TryInspect reject ids carrying a different epoch.
			if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
			if (maximumCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(maximumCapacity));
			Epoch=epoch; _maximumCapacity=maximumCapacity;
		}
		public ulong Epoch { get; }
		/// <summary>
		/// Counts Alive slots only; SlotCount also includes despawned and retired ones.
		/// </summary>
		public int Count { get; private set; }
		public int SlotCount => _slots.Count;
		public int FreeCount => _freeSlots.Count;
		public int MaximumCapacity => _maximumCapacity;
		public EntityId Allocate(AuthoritativeEntityKind kind, EntityOwner owner)
		{
			if (!TryAllocate(kind, owner, out EntityId id)) throw new InvalidOperationException($"Authoritative entity capacity {_maximumCapacity} is exhausted.");
			return id;
		}
		public bool TryAllocate(AuthoritativeEntityKind kind, EntityOwner owner, out EntityId id)
		{
			ValidateKind(kind);
			if (!owner.IsValid) throw new ArgumentException("Entity owner is invalid.", nameof(owner));
			uint index; Slot slot;
			if (_freeSlots.Count>0)
			{
				index=_freeSlots.Dequeue(); slot=_slots[checked((int)index)];
				if (slot.Lifecycle!=EntityLifecycleState.Despawned || slot.Generation==uint.MaxValue) throw new InvalidOperationException("Authoritative entity free-list invariants were violated.");
				// The generation bump invalidates old ids: a slot despawned at generation 1 is
				// reissued as generation 2, and the id (epoch, index, 1) then fails the generation
				// check in TryInspect.
				slot.Generation++;
			}
			else
			{
				// The only false return: the queue is empty and the list already holds
				// maximumCapacity slots. A bad kind or owner throws instead.
				if (_slots.Count>=_maximumCapacity) { id=default; return false; }
				index=checked((uint)_slots.Count); slot=new Slot{Generation=1};
				_slots.Add(slot);
			}
			slot.Kind=kind; slot.Owner=owner; slot.Lifecycle=EntityLifecycleState.Alive; Count++;
			id=new EntityId(Epoch,index,slot.Generation); return true;
		}
		public bool TryResolve(EntityId id, out AuthoritativeEntityMetadata metadata)
		{
			if (!TryInspect(id,out metadata) || metadata.Lifecycle!=EntityLifecycleState.Alive) { metadata=default; return false; }
			return true;
		}
		public bool TryResolve(EntityId id, AuthoritativeEntityKind expectedKind, out AuthoritativeEntityMetadata metadata)
		{
			if (!TryResolve(id,out metadata) || metadata.Kind!=expectedKind) { metadata=default; return false; }
			return true;
		}
		public bool TryInspect(EntityId id, out AuthoritativeEntityMetadata metadata)
		{
			// The int.MaxValue check keeps the cast to int on the next line in range.
			if (!id.IsValid || id.Epoch!=Epoch || id.Index>int.MaxValue || id.Index>=_slots.Count) { metadata=default; return false; }
			// A slot whose lifecycle is the enum default is also rejected.
			Slot slot=_slots[(int)id.Index]; if (slot.Generation != id.Generation || slot.Lifecycle==default(EntityLifecycleState)) { metadata=default; return false; }
			// Unlike TryResolve, this returns Despawned and Retired slots too, as long as the
			// generation matches.
			metadata=Metadata(id.Index,slot); return true;
		}
		public bool Despawn(EntityId id) => Despawn(id,out _);
		public bool Despawn(EntityId id, out AuthoritativeEntityMetadata tombstone)
		{
			// Only Alive ids pass, so a second Despawn with the same id returns false.
			if (!TryResolve(id,out _)) {tombstone=default;return false;}
			Slot slot=_slots[(int)id.Index];
			// A slot at uint.MaxValue generation can't be bumped again, so it becomes Retired and
			// stays out of the queue, keeping the check in TryAllocate true.
			slot.Lifecycle=slot.Generation==uint.MaxValue?EntityLifecycleState.Retired:EntityLifecycleState.Despawned; Count--;
			if (slot.Lifecycle==EntityLifecycleState.Despawned) _freeSlots.Enqueue(id.Index);
			tombstone=Metadata(id.Index,slot); return true;
		}
		public void CopyAliveTo(List<AuthoritativeEntityMetadata> destination)
		{
			// The list is cleared first and then filled in ascending slot index order, so an empty
			// registry yields an empty list.
			if (destination==null) throw new ArgumentNullException(nameof(destination)); destination.Clear();
			for (int index=0;index<_slots.Count;index++) { Slot slot=_slots[index]; if (slot.Lifecycle==EntityLifecycleState.Alive) destination.Add(Metadata((uint)index,slot)); }
		}
		private AuthoritativeEntityMetadata Metadata(uint index, Slot slot) => new AuthoritativeEntityMetadata(new EntityId(Epoch,index,slot.Generation),slot.Kind,slot.Owner,slot.Lifecycle);
		private static void ValidateKind(AuthoritativeEntityKind kind) { if (!AuthoritativeEntityKindTable.IsDeclared(kind)) throw new ArgumentOutOfRangeException(nameof(kind)); }
	}

	/// <summary>Validated horde configuration read from the environment. A count of zero leaves it disabled.</summary>
	public sealed class AuthoritativeHordeConfig
	{
		public const string BugCountEnvironmentVariable="LANMERA_STRESS_BUGS";
		public int BugCount; public int Seed=24301; public float BugMoveSpeed=4f;
		public float CampFlipRadius=30f; public int PathBudgetPerTick=4;
		public bool Enabled => BugCount>0;
		public static AuthoritativeHordeConfig FromEnvironment()
		{
			string raw=Environment.GetEnvironmentVariable(BugCountEnvironmentVariable); int count;
			// Missing, blank, non-integer, zero or negative values all return null rather than a
			// config.
			if (string.IsNullOrWhiteSpace(raw) || !int.TryParse(raw.Trim(),NumberStyles.Integer,CultureInfo.InvariantCulture,out count) || count<=0) return null;
			// Counts above 256 are clamped, so 1000 yields a BugCount of 256. The other fields
			// keep their initializer values.
			return new AuthoritativeHordeConfig{BugCount=Math.Min(count,256)};
		}
	}
}
