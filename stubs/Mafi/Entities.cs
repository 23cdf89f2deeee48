// Stand-in for the game's (Mafi) entities, workers, storages, vehicle depots, electricity,
// computing and Unity, used to build and run the mod outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Terrain;

namespace Mafi.Core.Entities
{
    public readonly struct EntityId : IEquatable<EntityId>
    {
        public readonly int Value;

        public EntityId(int value)
        {
            Value = value;
        }

        public bool Equals(EntityId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is EntityId id && Equals(id);
        public override int GetHashCode() => Value;
    }

    /// <summary>The services an entity reaches.</summary>
    public class EntityContext
    {
        public EntityContext(WorkersManager workersManager)
        {
            WorkersManager = workersManager;
        }

        public WorkersManager WorkersManager { get; }
    }

    public abstract class Entity
    {
        public EntityId Id { get; internal set; }
        public EntityContext Context { get; internal set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsNotEnabled => !IsEnabled;
        public bool IsDestroyed { get; internal set; }

        public virtual void SimUpdate() { }
    }

    public interface IEntitiesManager
    {
        IEnumerable<T> GetAllEntitiesOfType<T>() where T : class;
    }

    public class EntitiesManager : IEntitiesManager
    {
        private readonly List<Entity> m_entities = new List<Entity>();
        private readonly EntityContext m_context;
        private int m_nextId = 1;

        public EntitiesManager(EntityContext context)
        {
            m_context = context;
        }

        public event Action<Entity> EntityAdded;
        public event Action<Entity> EntityRemoved;

        public T Add<T>(T entity) where T : Entity
        {
            entity.Id = new EntityId(m_nextId++);
            entity.Context = m_context;
            m_entities.Add(entity);
            EntityAdded?.Invoke(entity);
            return entity;
        }

        public void Remove(Entity entity)
        {
            if (!m_entities.Remove(entity)) return;
            entity.IsDestroyed = true;
            EntityRemoved?.Invoke(entity);
        }

        public IEnumerable<T> GetAllEntitiesOfType<T>() where T : class => m_entities.OfType<T>().ToList();

        public void SimUpdate()
        {
            foreach (var entity in m_entities.ToList())
            {
                if (!entity.IsDestroyed) entity.SimUpdate();
            }
        }
    }
}

namespace Mafi.Core.Entities.Static
{
    using Mafi.Core.Entities;

    /// <summary>An entity placed on the terrain.</summary>
    public abstract class StaticEntity : Entity
    {
        protected StaticEntity(RectangleTerrainArea2i area, int heightTiles)
        {
            Area = area;
            HeightTiles = heightTiles;
        }

        public RectangleTerrainArea2i Area { get; }
        public int HeightTiles { get; }
    }
}

namespace Mafi.Core.Population
{
    public interface IEntityWithWorkers
    {
        int WorkersNeeded { get; }
        bool HasWorkersCached { get; }

        void SetWorkersAssigned(bool assigned);
    }

    /// <summary>Assigns free people to buildings that ask for them.</summary>
    public class WorkersManager
    {
        public WorkersManager(int freeWorkers)
        {
            FreeWorkers = freeWorkers;
        }

        public int FreeWorkers { get; set; }

        /// <summary>Whether the entity has its workers; asks for them when allowed and people are free.</summary>
        public bool CanWork(IEntityWithWorkers entity, bool requestWorkersIfNeeded)
        {
            if (entity.HasWorkersCached) return true;
            if (!requestWorkersIfNeeded || FreeWorkers < entity.WorkersNeeded) return false;
            FreeWorkers -= entity.WorkersNeeded;
            entity.SetWorkersAssigned(true);
            return true;
        }
    }

    /// <summary>The game's Unity, with its maximum.</summary>
    public class UpointsManager
    {
        public UpointsManager(int quantity, int maxQuantity)
        {
            Quantity = quantity;
            MaxQuantity = maxQuantity;
        }

        public int Quantity { get; private set; }
        public int MaxQuantity { get; set; }

        public void GenerateUnity(int amount) => Quantity = Math.Min(MaxQuantity, Quantity + Math.Max(0, amount));
    }
}

namespace Mafi.Core.Buildings.VehicleDepots
{
    using Mafi.Core.Entities.Static;

    /// <summary>A building that works only while staffed. Its own update never asks for workers.</summary>
    public abstract class VehicleDepotBase : StaticEntity, IEntityWithWorkers
    {
        protected VehicleDepotBase(RectangleTerrainArea2i area, int workersNeeded) : base(area, 4)
        {
            WorkersNeeded = workersNeeded;
        }

        public int WorkersNeeded { get; }
        public bool HasWorkersCached { get; private set; }
        public int WorkedTicks { get; private set; }

        public void SetWorkersAssigned(bool assigned) => HasWorkersCached = assigned;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SimUpdate()
        {
            if (IsEnabled && HasWorkersCached) WorkedTicks++;
        }
    }

    public class VehicleDepot : VehicleDepotBase
    {
        public VehicleDepot(RectangleTerrainArea2i area) : base(area, 4) { }
    }
}

namespace Mafi.Core.Buildings.Shipyard
{
    public class Shipyard : Mafi.Core.Buildings.VehicleDepots.VehicleDepotBase
    {
        public Shipyard(RectangleTerrainArea2i area) : base(area, 6) { }
    }
}

namespace Mafi.Core.Buildings.Storages
{
    using Mafi.Core.Entities.Static;

    public class Storage : StaticEntity
    {
        public enum StorageCheatMode
        {
            Default,
            KeepFluid,
            KeepEmpty,
        }

        public Storage(RectangleTerrainArea2i area, ProductProto product, int capacity, int quantity) : base(area, 6)
        {
            Product = product;
            Capacity = capacity;
            Quantity = quantity;
        }

        public ProductProto Product { get; }
        public int Capacity { get; }
        public int Quantity { get; private set; }
        public StorageCheatMode CheatMode { get; private set; }

        public void SetCheatMode(StorageCheatMode mode) => CheatMode = mode;

        /// <summary>Keep full or keep empty take effect here, on the sim.</summary>
        public override void SimUpdate()
        {
            if (CheatMode == StorageCheatMode.KeepFluid) Quantity = Capacity;
            else if (CheatMode == StorageCheatMode.KeepEmpty) Quantity = 0;
        }
    }
}

namespace Mafi.Core.Factory.ElectricPower
{
    /// <summary>Balances generation, free power and demand each tick; buffers hold stored power.</summary>
    public class ElectricityManager
    {
        private readonly Lyst<ElectricityGeneratorBuffer> m_sortedGenerators = new Lyst<ElectricityGeneratorBuffer>();
        private readonly Lyst<Electricity> m_generation = new Lyst<Electricity>();
        private readonly Lyst<Electricity> m_demands = new Lyst<Electricity>();
        private Electricity m_freeElectricityPerTick;

        public Electricity GeneratedThisTick { get; private set; }
        public Electricity DemandedThisTick { get; private set; }
        public Electricity ConsumedThisTick { get; private set; }
        public Electricity WastedElectricityThisTick { get; private set; }

        public ElectricityGeneratorBuffer AddStorage(Electricity capacity, Electricity quantity)
        {
            var buffer = new ElectricityGeneratorBuffer(capacity, quantity);
            m_sortedGenerators.Add(buffer);
            return buffer;
        }

        public void AddGenerator(Electricity perTick) => m_generation.Add(perTick);

        public void AddConsumer(Electricity demand) => m_demands.Add(demand);

        public void SimUpdate() => updateStart();

        /// <summary>Sums this tick's supply and demand; unmet demand is drawn from the buffers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void updateStart()
        {
            var generated = m_freeElectricityPerTick;
            foreach (var g in m_generation) generated += g;
            var demanded = Electricity.Zero;
            foreach (var d in m_demands) demanded += d;
            var consumed = Electricity.Min(generated, demanded);
            var missing = demanded - consumed;
            foreach (var buffer in m_sortedGenerators)
            {
                if (!missing.IsPositive) break;
                var removed = buffer.RemoveAsMuchAs(missing);
                consumed += removed;
                missing -= removed;
            }
            GeneratedThisTick = generated;
            DemandedThisTick = demanded;
            ConsumedThisTick = consumed;
            WastedElectricityThisTick = generated - Electricity.Min(generated, demanded);
        }

        public class ElectricityGeneratorBuffer
        {
            public ElectricityGeneratorBuffer(Electricity capacity, Electricity quantity)
            {
                Capacity = capacity;
                Quantity = quantity;
            }

            public Electricity Capacity { get; }
            public Electricity Quantity { get; private set; }

            public Electricity RemoveAsMuchAs(Electricity max)
            {
                var removed = Electricity.Min(max, Quantity);
                if (removed.IsNegative) removed = Electricity.Zero;
                Quantity -= removed;
                return removed;
            }
        }
    }
}

namespace Mafi.Core.Factory.ComputingPower
{
    public class ComputingManager
    {
        private readonly Lyst<Computing> m_demands = new Lyst<Computing>();
        private readonly Lyst<Computing> m_generation = new Lyst<Computing>();

        public Computing GeneratedThisTick { get; private set; }
        public Computing DemandedThisTick { get; private set; }

        public void AddGenerator(Computing perTick) => m_generation.Add(perTick);

        public void AddConsumer(Computing demand) => m_demands.Add(demand);

        public void SimUpdate() => updateStart();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void updateStart()
        {
            var generated = Computing.Zero;
            foreach (var g in m_generation) generated += g;
            var demanded = Computing.Zero;
            foreach (var d in m_demands) demanded += d;
            GeneratedThisTick = generated;
            DemandedThisTick = demanded;
        }
    }
}
