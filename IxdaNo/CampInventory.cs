/*
 * Tracks integer stock with a two-step protocol: callers first reserve an amount, then either
 * settle it once (Commit or TryDeposit) or Release it. ResourceAmountLedger reserves against
 * remaining stock, and CampInventory reserves against free capacity. Each reservation records its
 * owning ledger. The ledger refuses any reservation that belongs to another ledger or is already
 * completed, and CampInventory also refuses one made before its last Clear. The direct TryDeposit
 * and TryConsume on CampInventory bypass reservations, but they still respect capacity net of what
 * is reserved.
 */
using System;

namespace IxdaNo
{
    /// <summary>
    /// Single-use handle for an amount held back from one ResourceAmountLedger. The ledger calls
    /// Complete when the hold is committed or released, and ignores the handle after that.
    /// </summary>
    public sealed class ResourceAmountReservation
    {
        internal ResourceAmountReservation(ResourceAmountLedger owner, int amount)
        {
            Owner = owner;
            Amount = amount;
            IsActive = true;
        }

        internal ResourceAmountLedger Owner { get; }
        public int Amount { get; }
        public bool IsActive { get; private set; }
        internal void Complete() => IsActive = false;
    }

    public sealed class ResourceAmountLedger
    {
        private int _amount;
        private int _reserved;

        public ResourceAmountLedger(int initialAmount)
        {
            InitialAmount = Math.Max(0, initialAmount);
            _amount = InitialAmount;
        }

        public int InitialAmount { get; }
        public int Amount => _amount;
        public int Reserved => _reserved;
        /// <summary>
        /// Stock not yet promised to a reservation, clamped so it never reads negative.
        /// </summary>
        public int Available => Math.Max(0, _amount - _reserved);

        public bool TryReserve(int requested, out ResourceAmountReservation reservation)
        {
            // Partial grants are allowed. With 10 in stock and 4 reserved, a request for 8
            // reserves 6 and returns true. A zero or negative request, or nothing available,
            // yields null and false.
            var amount = Math.Min(Math.Max(0, requested), Available);
            if (amount <= 0)
            {
                reservation = null;
                return false;
            }

            _reserved += amount;
            reservation = new ResourceAmountReservation(this, amount);
            return true;
        }

        /// <summary>
        /// Removes the reserved amount from both the hold and the stock and returns how much was
        /// taken. It returns 0 for null, foreign or already-completed reservations, so a repeat
        /// call takes nothing.
        /// </summary>
        public int Commit(ResourceAmountReservation reservation)
        {
            if (!OwnsActive(reservation)) return 0;
            _reserved -= reservation.Amount;
            _amount -= reservation.Amount;
            reservation.Complete();
            return reservation.Amount;
        }

        /// <summary>
        /// Returns the held amount to availability without touching stock. Returns false when the
        /// reservation is not an active one of this ledger.
        /// </summary>
        public bool Release(ResourceAmountReservation reservation)
        {
            if (!OwnsActive(reservation)) return false;
            _reserved -= reservation.Amount;
            reservation.Complete();
            return true;
        }

        private bool OwnsActive(ResourceAmountReservation reservation) =>
            reservation != null && ReferenceEquals(reservation.Owner, this) && reservation.IsActive;
    }

    /// <summary>
    /// Deposit handle for one resource kind. It captures the inventory's Generation when created,
    /// so a later Clear leaves it inactive.
    /// </summary>
    public sealed class CampInventoryReservation
    {
        internal CampInventoryReservation(CampInventory owner, CampResourceKind kind, int amount)
        {
            Owner = owner;
            Generation = owner.Generation;
            Kind = kind;
            Amount = amount;
        }

        private bool _completed;
        internal CampInventory Owner { get; }
        internal int Generation { get; }
        public CampResourceKind Kind { get; }
        public int Amount { get; }
        // The owner's Clear retires every reservation made before it.
        public bool IsActive => !_completed && Generation == Owner.Generation;
        internal void Complete() => _completed = true;
    }

    /// <summary>
    /// Integer camp-resource ledger with pre-reserved deposits. Reservations subtract from the
    /// available capacity immediately while remaining separately addressable, and completion is
    /// single-use so uncertain presentation ownership cannot deposit the same carry twice.
    /// </summary>
    public sealed class CampInventory
    {
        /// <summary>
        /// Per-kind caps used by AvailableCapacity and SetAmount. Index admits exactly three kinds,
        /// one for each constant.
        /// </summary>
        public const int BerryCapacity = 30;
        public const int WoodCapacity = 30;
        public const int MeatCapacity = 6;

        /// <summary>
        /// Both arrays are indexed by the enum value through Index. The reserved array counts
        /// capacity already promised to pending deposits.
        /// </summary>
        private readonly int[] _amounts = new int[3];
        private readonly int[] _reserved = new int[3];

        internal int Generation { get; private set; }

        public int Amount(CampResourceKind kind) => _amounts[Index(kind)];
        public int Reserved(CampResourceKind kind) => _reserved[Index(kind)];

        public int Capacity(CampResourceKind kind)
        {
            switch (kind)
            {
                case CampResourceKind.Berries: return BerryCapacity;
                case CampResourceKind.Wood: return WoodCapacity;
                case CampResourceKind.Meat: return MeatCapacity;
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// Free room is capacity minus stock minus reserved, never negative. For example, wood with
        /// 20 stored and 6 reserved leaves 30 − 20 − 6 = 4.
        /// </summary>
        public int AvailableCapacity(CampResourceKind kind) =>
            Math.Max(0, Capacity(kind) - Amount(kind) - Reserved(kind));

        /// <summary>
        /// True whenever any room is left, even when the room is smaller than requested, because
        /// TryReserve grants a partial amount.
        /// </summary>
        public bool CanReserve(CampResourceKind kind, int requested) =>
            requested > 0 && AvailableCapacity(kind) > 0;

        public bool TryReserve(CampResourceKind kind, int requested, out CampInventoryReservation reservation)
        {
            // Same partial-grant rule as the ledger: a request larger than the free room reserves
            // only the free room.
            var amount = Math.Min(Math.Max(0, requested), AvailableCapacity(kind));
            if (amount <= 0)
            {
                reservation = null;
                return false;
            }

            _reserved[Index(kind)] += amount;
            reservation = new CampInventoryReservation(this, kind, amount);
            return true;
        }

        /// <summary>
        /// Settles a reservation once. The whole reserved amount leaves the reserved count, but
        /// only `amount` (0 up to the reserved amount) is added to stock. A carry of 3 against a
        /// reservation of 5 therefore frees the other 2. Fails for inactive or foreign reservations
        /// and for out-of-range amounts.
        /// </summary>
        public bool TryDeposit(CampInventoryReservation reservation, int amount)
        {
            if (!OwnsActive(reservation) || amount < 0 || amount > reservation.Amount) return false;

            var kindIndex = Index(reservation.Kind);
            _reserved[kindIndex] -= reservation.Amount;
            _amounts[kindIndex] += amount;
            reservation.Complete();
            return true;
        }

        /// <summary>
        /// Drops the hold without depositing anything. Returns false when the reservation is not
        /// active for this inventory, so a second release does nothing.
        /// </summary>
        public bool Release(CampInventoryReservation reservation)
        {
            if (!OwnsActive(reservation)) return false;
            _reserved[Index(reservation.Kind)] -= reservation.Amount;
            reservation.Complete();
            return true;
        }

        /// <summary>Deposits an exact amount, or nothing when it would exceed capacity.</summary>
        public bool TryDeposit(CampResourceKind kind, int amount)
        {
            // All-or-nothing: unlike TryReserve it never deposits part, and it counts reserved
            // room as unavailable.
            if (amount <= 0 || amount > AvailableCapacity(kind)) return false;
            _amounts[Index(kind)] += amount;
            return true;
        }

        /// <summary>Consumes an exact amount, or nothing when the ledger cannot fund it.</summary>
        public bool TryConsume(CampResourceKind kind, int amount)
        {
            if (amount <= 0 || Amount(kind) < amount) return false;
            _amounts[Index(kind)] -= amount;
            return true;
        }

        /// <summary>
        /// Clamps the new stock to 0 through capacity. It throws while any of that kind is
        /// reserved, so pending reservations cannot end up exceeding capacity.
        /// </summary>
        public void SetAmount(CampResourceKind kind, int amount)
        {
            var index = Index(kind);
            if (_reserved[index] != 0)
                throw new InvalidOperationException("Cannot replace stock while capacity is reserved.");
            _amounts[index] = Math.Min(Math.Max(0, amount), Capacity(kind));
        }

        public void Clear()
        {
            // Clearing reservations deactivates outstanding reservation objects, so they can no
            // longer be deposited or released afterwards.
            Generation++;
            Array.Clear(_amounts, 0, _amounts.Length);
            Array.Clear(_reserved, 0, _reserved.Length);
        }

        private bool OwnsActive(CampInventoryReservation reservation) =>
            reservation != null && ReferenceEquals(reservation.Owner, this) && reservation.IsActive;

        /// <summary>
        /// Rejects any value outside 0–2, including undefined enum casts, before it can index the
        /// arrays.
        /// </summary>
        private static int Index(CampResourceKind kind)
        {
            var index = (int)kind;
            if (index < 0 || index >= 3) throw new ArgumentOutOfRangeException(nameof(kind));
            return index;
        }
    }
}
