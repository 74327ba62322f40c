/*
 * Response models for a client: the id and type of an added document, and a dashboard whose
 * SubmissionStatus may be null, beside its counts and notifications.
 */
using E_KYC.DAL.Enum;

namespace E_KYC.API.ViewModel.Model;

public class ClientAddDocumentRespModel
{
    public Guid Id { get; set; }
    public DocumentTypeEnum DocumentType { get; set; }
}

public class ClientDashboardRespModel
{
    public SubmissionStatusEnum? SubmissionStatus { get; set; }
    public int DocumentCount { get; set; }
    public int ReportCount { get; set; }
    public List<NotificationViewModel> Notifications { get; set; } = [];
}
