/*
 * Opens fresh database contexts from the app's factory and creates fixtures: a bare inspection of
 * a new device, and the list of camera pictures in the sample phone's folder.
 */
using Microsoft.EntityFrameworkCore;
using ValvoDex.Data;
using ValvoDex.Models;

namespace ValvoDex.Tests;

public static class TestData
{
    public static AppDbContext Db() => TestApp.Get<IDbContextFactory<AppDbContext>>().CreateDbContext();

    /// <summary>A bare inspection of a new device, for jobs that start from one.</summary>
    public static int AddInspection()
    {
        using var db = Db();
        var insp = new Inspection { Device = new Device { Brand = "Test", Model = "Phone" }, InspectionType = "full" };
        db.Inspections.Add(insp);
        db.SaveChanges();
        // SaveChanges assigns the Id and also inserts the new device.
        return insp.Id;
    }

    /// <summary>
    /// These files are the photos the sample phone's companion app saved.
    /// </summary>
    public static string[] SamplePhotos() => Directory.GetFiles(
        Path.Combine(TestApp.SamplePhone, "fs", "sdcard", "Android", "data", "cc.jalvatec.inspector", "files", "Pictures"));
}
