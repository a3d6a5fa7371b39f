/*
 * Central list of relative CLI API route strings, all built under the shared api/cli prefix so
 * callers compose request paths from one place.
 */
namespace QuaveLio.Cli.Auth;

public static class CliApiRoutes
{
    /// <summary>
    /// No leading slash, so each route stays a relative path; every constant below is prefixed with
    /// it.
    /// </summary>
    public const string Base = "api/cli";

    public const string Config = $"{Base}/config";
    public const string Ping = $"{Base}/ping";
    public const string PortfolioCompanies = $"{Base}/portfolio-companies";
    /// <summary>
    /// Doubled braces in the interpolated string emit literal braces, giving
    /// api/cli/portfolio-companies/{portfolioCompanyId}/metrics, a placeholder callers must replace
    /// before sending.
    /// </summary>
    public const string PortfolioCompanyMetrics = $"{Base}/portfolio-companies/{{portfolioCompanyId}}/metrics";
    public const string PortfolioCompanyScenarios = $"{Base}/portfolio-companies/{{portfolioCompanyId}}/scenarios";
    public const string PortfolioMetricUpload = $"{Base}/portfolio-companies/{{portfolioCompanyId}}/metrics/upload";
    public const string PortfolioMetricValues = $"{Base}/portfolio-companies/{{portfolioCompanyId}}/metrics/{{metricId}}/values";
    public const string PortfolioMetricSnapshot = $"{Base}/portfolio-companies/{{portfolioCompanyId}}/metrics/values";
    public const string PortfolioMetricValuesBatch = $"{Base}/portfolio-companies/{{portfolioCompanyId}}/metrics/values/batch";
    public const string AuditAuthLogs = $"{Base}/audit/auth";
    public const string AuditEmailLogs = $"{Base}/audit/emails";
    public const string AuditEvents = $"{Base}/audit/events";
    public const string AuditLegacyEvents = $"{Base}/audit/legacy-events";

    public const string PipelineJobTypes = $"{Base}/pipelines/job-types";
    public const string PipelineDefinitions = $"{Base}/pipelines/definitions";
    public const string PipelineRuns = $"{Base}/pipelines/runs";
    /// <summary>
    /// {jobId} is likewise a literal placeholder, shared by the run and cancel routes.
    /// </summary>
    public const string PipelineRun = $"{Base}/pipelines/runs/{{jobId}}";
    public const string PipelineRunCancel = $"{Base}/pipelines/runs/{{jobId}}/cancel";
}
