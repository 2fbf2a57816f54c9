/*
 * Entities for printing: printers, role assignments per printer, printer links per preparation
 * group, print jobs, and the attempts made on each job. A print job points at one printer and
 * optionally at a sales order or a parent job, and each attempt refers back to its job by
 * PrintJobId and counts itself by AttemptNumber.
 */
namespace Albetro.LocalApi.Domain;

public sealed class Printer : Entity
{
    public Guid BusinessId { get; set; }
    /// <summary>
    /// The defaults attach a new printer to a server print agent until other values are assigned.
    /// </summary>
    public string PrintAgentId { get; set; } = "server";
    public string PrintAgentName { get; set; } = "Albetro Server";
    public string WindowsName { get; set; } = string.Empty;
    public string? DriverName { get; set; }
    public string? PortName { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class PrinterRoleAssignment : Entity
{
    public Guid BusinessId { get; set; }
    public Guid PrinterId { get; set; }
    public PrinterRole Role { get; set; }
    public PrinterAssignmentStatus Status { get; set; }
    public string AssignedByLabel { get; set; } = string.Empty;
    public Guid? LastTestPrintJobId { get; set; }
    public DateTimeOffset? LastTestedAt { get; set; }
    public string? LastTestErrorCode { get; set; }
}

public sealed class PreparationGroupPrinter : Entity
{
    public Guid BusinessId { get; set; }
    public Guid PreparationGroupId { get; set; }
    public Guid PrinterId { get; set; }
    public PrinterAssignmentStatus Status { get; set; }
    public string AssignedByLabel { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public Guid? LastTestPrintJobId { get; set; }
    public DateTimeOffset? LastTestedAt { get; set; }
    public string? LastTestErrorCode { get; set; }
}

public sealed class PrintJob : Entity
{
    public Guid BusinessId { get; set; }
    public Guid PrinterId { get; set; }
    public Guid? SalesOrderId { get; set; }
    public Guid? ParentPrintJobId { get; set; }
    public PrintJobType Type { get; set; }
    public PrintJobStatus Status { get; set; }
    /// <summary>
    /// The class assigns no key, so whoever creates a job must supply one.
    /// </summary>
    public Guid IdempotencyKey { get; set; }
    public string PayloadJson { get; set; } = "{}";
    public int TemplateVersion { get; set; } = 1;
    /// <summary>
    /// Starts at zero, and the PrintAttempt rows record each try separately.
    /// </summary>
    public int AttemptCount { get; set; }
    public DateTimeOffset? NextAttemptAt { get; set; }
    public DateTimeOffset? LeaseUntil { get; set; }
    public string? WindowsJobId { get; set; }
    public string? ErrorCode { get; set; }
}

public sealed class PrintAttempt : Entity
{
    /// <summary>
    /// Unlike the other rows in this file, an attempt has no BusinessId and reaches its business
    /// only through its job.
    /// </summary>
    public Guid PrintJobId { get; set; }
    public int AttemptNumber { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public PrintAttemptOutcome Outcome { get; set; }
    public string? WindowsJobId { get; set; }
    public string? ErrorCode { get; set; }
}
