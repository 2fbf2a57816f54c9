using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

public sealed partial class EDocumentRequestService
{
    /// <summary>
    /// Takes over what the cloud cancelled, at most once per CancellationCheckInterval: a document
    /// replaced by another is taken over with the replacement's number; one cancelled without a
    /// replacement leaves its request Cancelled, so the merchant can ask for it again.
    /// </summary>
    private async Task SyncCancellationsAsync(Guid businessId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (!gate.TryStartCancellationCheck(businessId, now, CancellationCheckInterval))
        {
            return;
        }

        var secret = await credentials.ReadAsync(businessId, cancellationToken);
        if (string.IsNullOrWhiteSpace(secret))
        {
            return;
        }

        IReadOnlyList<CentralCancelledEDocumentResponse> cancelled;
        try
        {
            cancelled = await central.GetCancelledEDocumentsAsync(secret, cancellationToken);
        }
        catch (CentralApiException exception)
        {
            logger.LogInformation("İptal edilen faturalar merkezden alınamadı ({Reason}); sonra yeniden sorulacak.",
                CentralApiException.Describe(exception));
            return;
        }

        if (cancelled.Count == 0)
        {
            return;
        }

        // A request is matched by the document the cloud issued for it, or by its submission id
        // when the answer to the submission never arrived.
        var documentIds = cancelled.Select(x => x.Id).ToList();
        var submissionIds = cancelled.Where(x => x.RequestId is not null).Select(x => x.RequestId!.Value).ToList();
        var requests = await db.EDocumentRequests
            .Where(x => x.BusinessId == businessId
                && ((x.CentralDocumentId != null && documentIds.Contains(x.CentralDocumentId.Value))
                    || submissionIds.Contains(x.SubmissionId)))
            .ToListAsync(cancellationToken);

        var changed = false;
        foreach (var request in requests)
        {
            var document = cancelled.First(x => x.Id == request.CentralDocumentId || x.RequestId == request.SubmissionId);
            if (document.Replacement is { } replacement)
            {
                if (request.CentralDocumentId == replacement.Id)
                {
                    continue;
                }

                Replace(request, replacement);
                request.Message = null;
            }
            else
            {
                if (request.Status == EDocumentRequestStatus.Cancelled)
                {
                    continue;
                }

                request.Status = EDocumentRequestStatus.Cancelled;
                request.Message = string.IsNullOrEmpty(document.Number)
                    ? "Fatura merkezde iptal edildi; yeniden istenebilir."
                    : $"{document.Number} numaralı fatura iptal edildi; yeniden istenebilir.";
            }

            request.UpdatedAt = now;
            changed = true;
        }

        if (changed)
        {
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
