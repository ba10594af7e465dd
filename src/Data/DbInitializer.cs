/*
 * Fills an empty database with first-run data: a settings row, an admin login, and a walk-in
 * customer with one device. Each block checks only its own table, so a rerun adds rows just to
 * tables that are still empty.
 */
using ValvoDex.Models;
using ValvoDex.Services;

namespace ValvoDex.Data;

public static class DbInitializer
{
    /// <summary>Seeds default admin, settings and a sample device/customer for first launch.</summary>
    public static void Seed(AppDbContext db)
    {
        if (!db.AppSettings.Any())
        {
            db.AppSettings.Add(new AppSetting
            {
                Id = 1,
                ShopName = "Demo Phone Shop",
                CertificatePrefix = "RVX",
                CertSigningKey = Guid.NewGuid().ToString("N")
            });
        }

        if (!db.Technicians.Any())
        {
            db.Technicians.Add(new Technician
            {
                Name = "Administrator",
                Username = "admin",
                PasswordHash = AuthService.HashPassword("admin123"),
                Role = TechnicianRole.Admin
            });
        }

        if (!db.Customers.Any())
        {
            var c = new Customer { FullName = "Walk-in Customer" };
            db.Customers.Add(c);
            // Saved early so c.Id holds the key assigned by the database before the device refers
            // to it.
            db.SaveChanges();
            db.Devices.Add(new Device
            {
                CustomerId = c.Id,
                Brand = "Samsung",
                Model = "Galaxy A55",
                Color = "Awesome Navy"
            });
        }

        db.SaveChanges();
    }
}
