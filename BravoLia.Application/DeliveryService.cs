/*
 * Forwards driver management and delivery job queries, saves and status changes to a single
 * delivery repository, adding no checks or state.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class DeliveryService
    {
        private readonly DeliveryRepository _repo;

        public DeliveryService(DeliveryRepository repo)
        {
            _repo = repo;
        }

        // === Drivers ===
        public IEnumerable<DeliveryDriver> GetDrivers() => _repo.GetDrivers();
        public void SaveDriver(DeliveryDriver driver) => _repo.SaveDriver(driver);
        public void DeactivateDriver(Guid id) => _repo.DeactivateDriver(id);

        // === Delivery Jobs ===
        public IEnumerable<Delivery> GetDeliveries(string? statusFilter = null, string? query = null) => 
            _repo.GetDeliveries(statusFilter, query);

        public void SaveDelivery(Delivery del) => _repo.SaveDelivery(del);

        /// <summary>
        /// driverId and driverName default to null and are forwarded together with the new status
        /// in one repository call.
        /// </summary>
        public void UpdateDeliveryStatus(Guid deliveryId, string status, Guid? driverId = null, string? driverName = null)
        {
            _repo.UpdateDeliveryStatus(deliveryId, status, driverId, driverName);
        }
    }
}
