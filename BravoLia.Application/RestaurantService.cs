/*
 * Gives the restaurant screens their zones, tables, table transfers and merges, kitchen stations
 * with their order items, and each table's active order. Every method forwards its arguments
 * unchanged to RestaurantRepository and returns its result. Any checks, state changes or ordering
 * rules therefore depend on the repository. The service holds no state besides the repository
 * reference.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class RestaurantService
    {
        private readonly RestaurantRepository _repo;

        /// <summary>
        /// Declared before the constructor but, like every other member, it only delegates, so it
        /// can be called at any time after construction.
        /// </summary>
        public void EnsureDefaultZonesAndTables()
        {
            _repo.EnsureDefaultZonesAndTables();
        }

        public RestaurantService(RestaurantRepository repo)
        {
            _repo = repo;
        }

        public IEnumerable<RestaurantZone> GetZones()
        {
            return _repo.GetZones();
        }

        public IEnumerable<RestaurantTable> GetTables(Guid? zoneId = null)
        {
            return _repo.GetTables(zoneId);
        }

        public RestaurantTable GetTableById(Guid tableId)
        {
            return _repo.GetTableById(tableId);
        }

        /// <summary>
        /// The optional arguments default to a zero total, no waiter and no active order, so a
        /// status-only call still passes these values to the repository.
        /// </summary>
        public void UpdateTableStatus(Guid tableId, string status, decimal total = 0m, string? waiter = null, Guid? activeOrderId = null)
        {
            _repo.UpdateTableStatus(tableId, status, total, waiter, activeOrderId);
        }

        public void TransferTable(Guid oldTableId, Guid newTableId, Guid waiterId, string waiterName, string reason)
        {
            _repo.TransferTable(oldTableId, newTableId, waiterId, waiterName, reason);
        }

        public void MergeTables(Guid primaryTableId, Guid mergedTableId, string waiterName)
        {
            _repo.MergeTables(primaryTableId, mergedTableId, waiterName);
        }

        public IEnumerable<KitchenStationConfig> GetKitchenStations()
        {
            return _repo.GetKitchenStations();
        }

        /// <summary>
        /// A null station is passed through as is, and the service does no filtering of its own.
        /// </summary>
        public IEnumerable<RestaurantOrderItem> GetKitchenOrders(string? station = null)
        {
            return _repo.GetKitchenOrders(station);
        }

        public void UpdateKitchenItemStatus(Guid itemId, string status)
        {
            _repo.UpdateKitchenItemStatus(itemId, status);
        }

        public RestaurantOrder GetActiveOrderByTable(Guid tableId)
        {
            return _repo.GetActiveOrderByTable(tableId);
        }

        public void SaveRestaurantOrder(RestaurantOrder order)
        {
            _repo.SaveRestaurantOrder(order);
        }

        public void AddTable(RestaurantTable table)
        {
            _repo.AddTable(table);
        }

        public void DeleteTable(Guid tableId)
        {
            _repo.DeleteTable(tableId);
        }

        public void AddZone(RestaurantZone zone)
        {
            _repo.AddZone(zone);
        }
    }
}
