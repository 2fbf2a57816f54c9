/*
 * Maps the hotel and point-of-sale entities onto database tables for Entity Framework Core. These
 * cover service areas and points, rooms, room blocks and types, rate periods, reservations with
 * their nights, deposits and guests, channel mappings and issues, KBS records, and products with
 * their preparation and option groups. For each entity the method sets the table name, the key,
 * string length limits, enum-to-string conversions, raw SQL check constraints, indexes and foreign
 * keys. Most relationships use Restrict, so a parent row cannot be deleted while child rows point
 * at it. Only the product-to-option-group-to-value chain, rate period prices, product preparation
 * links and KBS notifications cascade. The method only adds configuration to the builder it is
 * given and keeps no state of its own.
 */
using System;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Data;

public sealed partial class AlbetroDbContext : DbContext
{
    /// <summary>
    /// Relationships are declared by generic entity type, so a block can refer to an entity
    /// configured further down, as Room does with RoomType. The order of the blocks therefore does
    /// not matter.
    /// </summary>
    private static void ConfigureCatalog(ModelBuilder modelBuilder)
    {
        var serviceArea = modelBuilder.Entity<ServiceArea>();
        serviceArea.ToTable("service_areas");
        serviceArea.HasKey(x => x.Id);
        serviceArea.Property(x => x.Name).HasMaxLength(100).IsRequired();
        // Area names are unique per business, not globally. Two businesses can each have an area
        // with the same name, but one business cannot have it twice.
        serviceArea.HasIndex(x => new { x.BusinessId, x.Name }).IsUnique();
        // Alanda masa varsa alan silinemez (istemci uyarısı); bilerek kısıtlayıcı.
        serviceArea.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);

        var servicePoint = modelBuilder.Entity<ServicePoint>();
        // The check constraint is raw SQL with the column name in double quotes. Renaming the
        // Capacity property without updating this string would leave the constraint pointing at a
        // column that no longer exists. A capacity of 0 is rejected; 1 passes.
        servicePoint.ToTable("service_points", t => t.HasCheckConstraint("CK_service_points_capacity", "\"Capacity\" > 0"));
        servicePoint.HasKey(x => x.Id);
        servicePoint.Property(x => x.Code).HasMaxLength(32).IsRequired();
        servicePoint.Property(x => x.Name).HasMaxLength(100).IsRequired();
        // The enum is stored as its member name, up to 24 characters. Renaming an enum member
        // changes the stored text, so existing rows would no longer match the new name.
        servicePoint.Property(x => x.Type).HasConversion<string>().HasMaxLength(24);
        servicePoint.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique();
        // This index is not unique, so two points in the same area may share a SortOrder value. It
        // only speeds up ordered reads within an area.
        servicePoint.HasIndex(x => new { x.AreaId, x.SortOrder });
        servicePoint.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        servicePoint.HasOne<ServiceArea>().WithMany().HasForeignKey(x => x.AreaId).OnDelete(DeleteBehavior.Restrict);

        var roomBlock = modelBuilder.Entity<RoomBlock>();
        roomBlock.ToTable("room_blocks");
        roomBlock.HasKey(x => x.Id);
        roomBlock.Property(x => x.Name).HasMaxLength(100).IsRequired();
        // EF puts the original Version value into the WHERE clause of UPDATE and DELETE
        // statements. If the stored value changed after the row was read, no row matches and
        // SaveChanges throws DbUpdateConcurrencyException. Nothing here generates new Version
        // values, so a conflict is only detected if code changes Version on each write.
        roomBlock.Property(x => x.Version).IsConcurrencyToken();
        roomBlock.HasIndex(x => new { x.BusinessId, x.Name }).IsUnique();
        roomBlock.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);

        var room = modelBuilder.Entity<Room>();
        room.ToTable("rooms", t => t.HasCheckConstraint("CK_rooms_capacity", "\"Capacity\" > 0"));
        room.HasKey(x => x.Id);
        room.Property(x => x.Number).HasMaxLength(16).IsRequired();
        room.Property(x => x.Name).HasMaxLength(100);
        room.Property(x => x.RoomType).HasMaxLength(60);
        room.Property(x => x.Version).IsConcurrencyToken();
        // Housekeeping status is stored as text of at most 16 characters. The separate token on
        // the next line is checked alongside Version on every update of the room, so each of the
        // two versions can flag a conflicting write.
        room.Property(x => x.HousekeepingStatus).HasConversion<string>().HasMaxLength(16);
        room.Property(x => x.HousekeepingVersion).IsConcurrencyToken();
        // Room numbers are unique within a business. The index below orders rooms inside a block
        // without forcing SortOrder to be unique.
        room.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
        room.HasIndex(x => new { x.BlockId, x.SortOrder });
        room.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        room.HasOne<RoomBlock>().WithMany().HasForeignKey(x => x.BlockId).OnDelete(DeleteBehavior.Restrict);
        room.HasOne<RoomType>().WithMany().HasForeignKey(x => x.RoomTypeId).OnDelete(DeleteBehavior.Restrict);
        // The user who last changed housekeeping cannot be deleted while any room still refers to
        // them.
        room.HasOne<AppUser>().WithMany().HasForeignKey(x => x.HousekeepingChangedByUserId).OnDelete(DeleteBehavior.Restrict);
        room.Property(x => x.GuestQrCode).HasMaxLength(10);
        // The filter limits uniqueness to rows that have a code. Any number of rooms in one
        // business can have a null GuestQrCode, but two rooms cannot share the same non-null code.
        room.HasIndex(x => new { x.BusinessId, x.GuestQrCode }).IsUnique().HasFilter("\"GuestQrCode\" IS NOT NULL");

        var guestRequest = modelBuilder.Entity<RoomGuestRequest>();
        guestRequest.ToTable("room_guest_requests");
        guestRequest.HasKey(x => x.Id);
        guestRequest.Property(x => x.Kind).HasConversion<string>().HasMaxLength(16);
        guestRequest.Property(x => x.Status).HasConversion<string>().HasMaxLength(16);
        guestRequest.Property(x => x.Note).HasMaxLength(140);
        // A CommandId can be stored once per business. Replaying the same command inserts nothing
        // new and fails on this index instead.
        guestRequest.HasIndex(x => new { x.BusinessId, x.CommandId }).IsUnique();
        // This index serves lookups of a room's requests filtered by status within a business.
        guestRequest.HasIndex(x => new { x.BusinessId, x.RoomId, x.Status });
        guestRequest.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        guestRequest.HasOne<Room>().WithMany().HasForeignKey(x => x.RoomId).OnDelete(DeleteBehavior.Restrict);
        guestRequest.HasOne<Reservation>().WithMany().HasForeignKey(x => x.ReservationId).OnDelete(DeleteBehavior.Restrict);
        guestRequest.HasOne<AppUser>().WithMany().HasForeignKey(x => x.ClosedByUserId).OnDelete(DeleteBehavior.Restrict);
        // Unlike the other links, deleting a sales order clears OrderId on its requests instead of
        // blocking the delete. SetNull needs OrderId to be a nullable column.
        guestRequest.HasOne<SalesOrder>().WithMany().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.SetNull);

        var maintenance = modelBuilder.Entity<RoomMaintenance>();
        // A null EndDate leaves the maintenance open. Otherwise the end may equal the start, so a
        // maintenance that starts and ends on the same date passes, while an end before the start
        // is rejected.
        maintenance.ToTable("room_maintenances", t => t.HasCheckConstraint("CK_room_maintenances_dates", "\"EndDate\" IS NULL OR \"EndDate\" >= \"StartDate\""));
        maintenance.HasKey(x => x.Id);
        maintenance.Property(x => x.Reason).HasMaxLength(120).IsRequired();
        maintenance.HasIndex(x => new { x.BusinessId, x.RoomId });
        maintenance.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        maintenance.HasOne<Room>().WithMany().HasForeignKey(x => x.RoomId).OnDelete(DeleteBehavior.Restrict);
        // Two separate foreign keys point to AppUser, one for the creator and one for the user who
        // ended the maintenance. Both block deleting a user who is still referenced.
        maintenance.HasOne<AppUser>().WithMany().HasForeignKey(x => x.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
        maintenance.HasOne<AppUser>().WithMany().HasForeignKey(x => x.EndedByUserId).OnDelete(DeleteBehavior.Restrict);

        var roomType = modelBuilder.Entity<RoomType>();
        // The nightly price may be null or zero but not negative.
        roomType.ToTable("room_types", t => t.HasCheckConstraint("CK_room_types_price", "\"NightlyPriceKurus\" IS NULL OR \"NightlyPriceKurus\" >= 0"));
        roomType.HasKey(x => x.Id);
        roomType.Property(x => x.Name).HasMaxLength(60).IsRequired();
        roomType.Property(x => x.Version).IsConcurrencyToken();
        roomType.HasIndex(x => new { x.BusinessId, x.Name }).IsUnique();
        roomType.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);

        var ratePeriod = modelBuilder.Entity<RatePeriod>();
        // Both dates are required and the end may equal the start, so a one-day period is valid.
        ratePeriod.ToTable("rate_periods", t => t.HasCheckConstraint("CK_rate_periods_dates", "\"EndDate\" >= \"StartDate\""));
        ratePeriod.HasKey(x => x.Id);
        ratePeriod.Property(x => x.Name).HasMaxLength(60).IsRequired();
        ratePeriod.Property(x => x.Version).IsConcurrencyToken();
        // This index is not unique and there is no range constraint, so the schema does not stop
        // two periods of one business from overlapping.
        ratePeriod.HasIndex(x => new { x.BusinessId, x.StartDate });
        ratePeriod.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);

        var ratePrice = modelBuilder.Entity<RatePeriodPrice>();
        ratePrice.ToTable("rate_period_prices", t => t.HasCheckConstraint("CK_rate_period_prices_price", "\"NightlyPriceKurus\" >= 0"));
        ratePrice.HasKey(x => x.Id);
        // Each room type has at most one price per period.
        ratePrice.HasIndex(x => new { x.PeriodId, x.RoomTypeId }).IsUnique();
        // Deleting a period removes its prices with it, while a room type that still has period
        // prices cannot be deleted.
        ratePrice.HasOne<RatePeriod>().WithMany().HasForeignKey(x => x.PeriodId).OnDelete(DeleteBehavior.Cascade);
        ratePrice.HasOne<RoomType>().WithMany().HasForeignKey(x => x.RoomTypeId).OnDelete(DeleteBehavior.Restrict);

        var night = modelBuilder.Entity<ReservationNight>();
        // A null price is allowed here as well as any value of zero or more.
        night.ToTable("reservation_nights", t => t.HasCheckConstraint("CK_reservation_nights_price", "\"PriceKurus\" IS NULL OR \"PriceKurus\" >= 0"));
        night.HasKey(x => x.Id);
        night.Property(x => x.PriceSource).HasConversion<string>().HasMaxLength(16);
        // A reservation has at most one row per night date.
        night.HasIndex(x => new { x.ReservationId, x.NightDate }).IsUnique();
        // OrderItemId gets an index but no foreign key in this method, so the database does not
        // check that the referenced item exists.
        night.HasIndex(x => x.OrderItemId);
        night.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        // Nights block deleting their reservation, so they must be removed first.
        night.HasOne<Reservation>().WithMany().HasForeignKey(x => x.ReservationId).OnDelete(DeleteBehavior.Restrict);

        var deposit = modelBuilder.Entity<ReservationDeposit>();
        // The amount must be strictly positive. A deposit of 0 is rejected at the database even if
        // the application lets it through.
        deposit.ToTable("reservation_deposits", t => t.HasCheckConstraint("CK_reservation_deposits_amount", "\"AmountKurus\" > 0"));
        deposit.HasKey(x => x.Id);
        deposit.Property(x => x.Type).HasConversion<string>().HasMaxLength(16);
        deposit.Property(x => x.Method).HasConversion<string>().HasMaxLength(24);
        deposit.Property(x => x.Note).HasMaxLength(200);
        // Unlike guest requests, this CommandId is unique across all businesses, not per business.
        deposit.HasIndex(x => x.CommandId).IsUnique();
        deposit.HasIndex(x => x.ReservationId);
        deposit.HasIndex(x => new { x.BusinessId, x.OccurredAt });
        deposit.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        deposit.HasOne<Reservation>().WithMany().HasForeignKey(x => x.ReservationId).OnDelete(DeleteBehavior.Restrict);
        deposit.HasOne<AppUser>().WithMany().HasForeignKey(x => x.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
        // The deposit can link to a cash shift, a cash movement and an income check. Each link
        // blocks deleting the referenced row.
        deposit.HasOne<CashShift>().WithMany().HasForeignKey(x => x.CashShiftId).OnDelete(DeleteBehavior.Restrict);
        deposit.HasOne<CashMovement>().WithMany().HasForeignKey(x => x.CashMovementId).OnDelete(DeleteBehavior.Restrict);
        deposit.HasOne<SalesCheck>().WithMany().HasForeignKey(x => x.IncomeCheckId).OnDelete(DeleteBehavior.Restrict);

        var channelMap = modelBuilder.Entity<ChannelRoomTypeMap>();
        channelMap.ToTable("channel_room_type_maps");
        channelMap.HasKey(x => x.Id);
        channelMap.Property(x => x.ChannelRoomTypeCode).HasMaxLength(100).IsRequired();
        // Together with the next index, this makes the mapping one-to-one within a business. Each
        // room type has at most one channel code, and each code points to at most one room type.
        // Neither index includes a channel name.
        channelMap.HasIndex(x => new { x.BusinessId, x.RoomTypeId }).IsUnique();
        channelMap.HasIndex(x => new { x.BusinessId, x.ChannelRoomTypeCode }).IsUnique();
        channelMap.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        channelMap.HasOne<RoomType>().WithMany().HasForeignKey(x => x.RoomTypeId).OnDelete(DeleteBehavior.Restrict);

        var channelIssue = modelBuilder.Entity<ChannelBookingIssue>();
        channelIssue.ToTable("channel_booking_issues");
        channelIssue.HasKey(x => x.Id);
        channelIssue.Property(x => x.ChannelName).HasMaxLength(64).IsRequired();
        channelIssue.Property(x => x.BookingId).HasMaxLength(100).IsRequired();
        channelIssue.Property(x => x.Kind).HasConversion<string>().HasMaxLength(16);
        channelIssue.Property(x => x.Reason).HasConversion<string>().HasMaxLength(32);
        channelIssue.Property(x => x.Status).HasConversion<string>().HasMaxLength(16);
        channelIssue.Property(x => x.GuestName).HasMaxLength(120).IsRequired();
        channelIssue.Property(x => x.ChannelRoomTypeCode).HasMaxLength(100);
        // One issue row per business, channel, booking, revision and kind. A new revision or a
        // different kind of the same booking creates a new row, while a repeated message fails on
        // this index. The explicit name keeps the index name from being derived from its five
        // columns.
        channelIssue.HasIndex(x => new { x.BusinessId, x.ChannelName, x.BookingId, x.Revision, x.Kind }).IsUnique().HasDatabaseName("IX_channel_booking_issues_Message");
        // This index serves listing a business's issues by status.
        channelIssue.HasIndex(x => new { x.BusinessId, x.Status });
        channelIssue.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        channelIssue.HasOne<Reservation>().WithMany().HasForeignKey(x => x.ReservationId).OnDelete(DeleteBehavior.Restrict);
        channelIssue.HasOne<AppUser>().WithMany().HasForeignKey(x => x.ResolvedByUserId).OnDelete(DeleteBehavior.Restrict);

        var guest = modelBuilder.Entity<ReservationGuest>();
        // SortOrder cannot be negative. The unique index below also gives each guest of a
        // reservation a distinct position.
        guest.ToTable("reservation_guests", t => t.HasCheckConstraint("CK_reservation_guests_order", "\"SortOrder\" >= 0"));
        guest.HasKey(x => x.Id);
        guest.Property(x => x.FirstName).HasMaxLength(60).IsRequired();
        guest.Property(x => x.LastName).HasMaxLength(60).IsRequired();
        guest.Property(x => x.DocumentType).HasConversion<string>().HasMaxLength(24);
        // Nationality is required and holds at most two characters.
        guest.Property(x => x.Nationality).HasMaxLength(2).IsRequired();
        guest.Property(x => x.DocumentNumber).HasMaxLength(30);
        guest.Property(x => x.FatherName).HasMaxLength(60);
        guest.Property(x => x.MotherName).HasMaxLength(60);
        guest.Property(x => x.BirthPlace).HasMaxLength(60);
        guest.Property(x => x.Gender).HasConversion<string>().HasMaxLength(8);
        guest.HasIndex(x => new { x.ReservationId, x.SortOrder }).IsUnique();
        // This index lets queries filter guests by IdentityPurgedAt without scanning the table.
        guest.HasIndex(x => x.IdentityPurgedAt);
        guest.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        guest.HasOne<Reservation>().WithMany().HasForeignKey(x => x.ReservationId).OnDelete(DeleteBehavior.Restrict);

        var kbsConnection = modelBuilder.Entity<KbsConnection>();
        kbsConnection.ToTable("kbs_connections");
        kbsConnection.HasKey(x => x.Id);
        kbsConnection.Property(x => x.System).HasConversion<string>().HasMaxLength(16);
        kbsConnection.Property(x => x.FacilityCode).HasMaxLength(20).IsRequired();
        kbsConnection.Property(x => x.UserName).HasMaxLength(64);
        // A business can have at most one KBS connection row.
        kbsConnection.HasIndex(x => x.BusinessId).IsUnique();
        kbsConnection.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);

        var kbsNotification = modelBuilder.Entity<KbsNotification>();
        // The attempt counter cannot go below zero.
        kbsNotification.ToTable("kbs_notifications", t => t.HasCheckConstraint("CK_kbs_notifications_attempts", "\"Attempts\" >= 0"));
        kbsNotification.HasKey(x => x.Id);
        kbsNotification.Property(x => x.Kind).HasConversion<string>().HasMaxLength(16);
        kbsNotification.Property(x => x.Status).HasConversion<string>().HasMaxLength(16);
        kbsNotification.Property(x => x.LastError).HasMaxLength(500);
        kbsNotification.Property(x => x.RemoteReference).HasMaxLength(100);
        kbsNotification.Property(x => x.RecordKey).HasMaxLength(40);
        kbsNotification.Property(x => x.RecordFingerprint).HasMaxLength(64);
        kbsNotification.Property(x => x.RegisteredName).HasMaxLength(121);
        // This index supports selecting notifications by status and NextAttemptAt together.
        kbsNotification.HasIndex(x => new { x.Status, x.NextAttemptAt });
        kbsNotification.HasIndex(x => new { x.ReservationGuestId, x.CreatedAt });
        kbsNotification.HasIndex(x => x.ReservationId);
        kbsNotification.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        kbsNotification.HasOne<Reservation>().WithMany().HasForeignKey(x => x.ReservationId).OnDelete(DeleteBehavior.Restrict);
        // Deleting a reservation guest deletes that guest's notifications. The reservation link
        // stays Restrict, so a reservation with notifications still cannot be deleted directly.
        kbsNotification.HasOne<ReservationGuest>().WithMany().HasForeignKey(x => x.ReservationGuestId).OnDelete(DeleteBehavior.Cascade);

        var reservation = modelBuilder.Entity<Reservation>();
        reservation.ToTable("reservations", t =>
        {
            // The departure date must be later than the arrival date, so every reservation covers
            // at least one night. For example, arrival and departure on the same date is rejected.
            t.HasCheckConstraint("CK_reservations_dates", "\"DepartureDate\" > \"ArrivalDate\"");
            // At least one adult is required, and the children count may be zero but not negative.
            t.HasCheckConstraint("CK_reservations_adults", "\"Adults\" > 0");
            t.HasCheckConstraint("CK_reservations_children", "\"Children\" >= 0");
        });
        reservation.HasKey(x => x.Id);
        reservation.Property(x => x.GuestName).HasMaxLength(120).IsRequired();
        reservation.Property(x => x.GuestPhone).HasMaxLength(32);
        reservation.Property(x => x.Note).HasMaxLength(500);
        reservation.Property(x => x.Status).HasConversion<string>().HasMaxLength(24);
        reservation.Property(x => x.Version).IsConcurrencyToken();
        reservation.Property(x => x.ChannelName).HasMaxLength(64);
        reservation.Property(x => x.ChannelBookingId).HasMaxLength(100);
        reservation.Property(x => x.GuestEmail).HasMaxLength(200);
        // Each command creates at most one reservation, across all businesses.
        reservation.HasIndex(x => x.CommandId).IsUnique();
        // Only rows with a channel booking id take part in this check. Reservations without one
        // are not checked, while a channel booking can be imported only once per business and
        // channel.
        reservation.HasIndex(x => new { x.BusinessId, x.ChannelName, x.ChannelBookingId }).IsUnique()
            .HasFilter("\"ChannelBookingId\" IS NOT NULL").HasDatabaseName("IX_reservations_Channel");
        reservation.HasIndex(x => new { x.BusinessId, x.ArrivalDate });
        // This index serves lookups of a room's reservations by status.
        reservation.HasIndex(x => new { x.RoomId, x.Status });
        // At most one reservation per room can be in the CheckedIn state. The filter compares the
        // stored text 'CheckedIn', which depends on the string conversion of Status above.
        // Renaming that enum member would stop the filter matching.
        reservation.HasIndex(x => x.RoomId).IsUnique()
            .HasFilter("\"Status\" = 'CheckedIn'").HasDatabaseName("IX_reservations_RoomId_CheckedIn");
        reservation.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        reservation.HasOne<Room>().WithMany().HasForeignKey(x => x.RoomId).OnDelete(DeleteBehavior.Restrict);

        var category = modelBuilder.Entity<ProductCategory>();
        category.ToTable("product_categories");
        category.HasKey(x => x.Id);
        category.Property(x => x.Name).HasMaxLength(100).IsRequired();
        category.HasIndex(x => new { x.BusinessId, x.Name }).IsUnique();
        category.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);

        var product = modelBuilder.Entity<Product>();
        product.ToTable("products", t =>
        {
            t.HasCheckConstraint("CK_products_price", "\"PriceKurus\" >= 0");
            // Rates are in basis points, where 10000 means 100% and 1800 means 18%. Values outside
            // 0 to 10000 are rejected.
            t.HasCheckConstraint("CK_products_tax_rate", "\"TaxRateBasisPoints\" >= 0 AND \"TaxRateBasisPoints\" <= 10000");
            t.HasCheckConstraint("CK_products_accommodation_tax_rate", "\"AccommodationTaxRateBasisPoints\" >= 0 AND \"AccommodationTaxRateBasisPoints\" <= 10000");
            // A non-zero accommodation tax is only allowed on accommodation products. A product
            // with IsAccommodation false and a rate of 200 fails, while a rate of 0 passes either
            // way.
            t.HasCheckConstraint("CK_products_accommodation_tax_usage", "\"IsAccommodation\" OR \"AccommodationTaxRateBasisPoints\" = 0");
        });
        product.HasKey(x => x.Id);
        product.Property(x => x.Name).HasMaxLength(160).IsRequired();
        product.Property(x => x.KitchenRoutingKey).HasMaxLength(64);
        product.Property(x => x.Description).HasMaxLength(300);
        product.Property(x => x.ImageContentType).HasMaxLength(64);
        // This index is not unique, so two products in the same category may share a name.
        product.HasIndex(x => new { x.BusinessId, x.CategoryId, x.Name });
        product.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        product.HasOne<ProductCategory>().WithMany().HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Restrict);

        var preparationGroup = modelBuilder.Entity<PreparationGroup>();
        preparationGroup.ToTable("preparation_groups");
        preparationGroup.HasKey(x => x.Id);
        preparationGroup.Property(x => x.Name).HasMaxLength(100).IsRequired();
        preparationGroup.HasIndex(x => new { x.BusinessId, x.Name }).IsUnique();
        // This index is not unique and only serves ordering groups within a business.
        preparationGroup.HasIndex(x => new { x.BusinessId, x.SortOrder });
        preparationGroup.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);

        var productPreparationGroup = modelBuilder.Entity<ProductPreparationGroup>();
        productPreparationGroup.ToTable("product_preparation_groups");
        productPreparationGroup.HasKey(x => x.Id);
        // A product can be linked to a given preparation group at most once.
        productPreparationGroup.HasIndex(x => new { x.ProductId, x.PreparationGroupId }).IsUnique();
        productPreparationGroup.HasIndex(x => new { x.BusinessId, x.PreparationGroupId });
        productPreparationGroup.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        // Deleting a product removes its group links. Deleting a preparation group that still has
        // links is blocked by the Restrict rule below.
        productPreparationGroup.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);
        productPreparationGroup.HasOne<PreparationGroup>().WithMany().HasForeignKey(x => x.PreparationGroupId).OnDelete(DeleteBehavior.Restrict);

        var optionGroup = modelBuilder.Entity<ProductOptionGroup>();
        optionGroup.ToTable("product_option_groups", t =>
        {
            t.HasCheckConstraint("CK_product_option_groups_min", "\"MinimumSelection\" >= 0");
            // MaximumSelection must be at least 1 and no lower than MinimumSelection. For example,
            // a minimum of 2 with a maximum of 1 is rejected, while a minimum of 0 with a maximum
            // of 1 passes.
            t.HasCheckConstraint("CK_product_option_groups_max", "\"MaximumSelection\" >= 1 AND \"MaximumSelection\" >= \"MinimumSelection\"");
        });
        optionGroup.HasKey(x => x.Id);
        optionGroup.Property(x => x.Name).HasMaxLength(100).IsRequired();
        optionGroup.HasIndex(x => new { x.ProductId, x.SortOrder });
        optionGroup.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        // Deleting a product deletes its option groups.
        optionGroup.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);

        var optionValue = modelBuilder.Entity<ProductOptionValue>();
        optionValue.ToTable("product_option_values");
        optionValue.HasKey(x => x.Id);
        optionValue.Property(x => x.Name).HasMaxLength(100).IsRequired();
        optionValue.HasIndex(x => new { x.GroupId, x.SortOrder });
        optionValue.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        // Deleting a group deletes its values, so deleting a product cascades through its groups
        // down to their values.
        optionValue.HasOne<ProductOptionGroup>().WithMany().HasForeignKey(x => x.GroupId).OnDelete(DeleteBehavior.Cascade);
    }
}
