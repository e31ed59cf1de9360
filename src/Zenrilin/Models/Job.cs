using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Zenrilin.Models
{
    /*
     * Usage:
     * 
     * 1) Create instance of the job with a title.
     * 2) Update the progress value and message as needed.
     *    Message will be shown on client side and should give job overview.
     * 3) When job completes or fails, use the methods below
     *       job.SetAsComplete();        // Indicate to client the job succeeded
     *       job.SetAsFailed(message);   // Indicates to client the job failed along with failure message
     */
    public class Job
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public JobStatus Status { get; set; }
        public int ProgressPercent { get; set; }
        /// <summary>
        /// All timestamps are UTC strings in the round-trip "o" format, set when the matching Set
        /// method is called.
        /// </summary>
        public string LastProgressTimeUtc { get; set; }
        public string ProgressMessage { get; set; }
        public string StartTimeUtc { get; set; }
        public string EndTimeUtc { get; set; }
        public string ErrorMessage { get; set; }
        
        public Job(string title)
        {
            // Random id, so that update and delete can single out this job within a user/app list.
            Id = Guid.NewGuid().ToString();
            Title = title;
            Status = JobStatus.NotStarted;
        }

        public void SetAsStarted()
        {
            Status = JobStatus.InProgress;
            StartTimeUtc = DateTime.UtcNow.ToString("o");
        }
        
        /// <summary>
        /// The percent is stored as given and is not clamped to 0–100.
        /// </summary>
        public void SetProgress(int progressPercent, string progressMessage)
        {
            ProgressPercent = progressPercent;
            ProgressMessage = progressMessage;
            LastProgressTimeUtc = DateTime.UtcNow.ToString("o");
        }

        public void SetAsFailed(string errorMessage)
        {
            Status = JobStatus.Failed;
            ErrorMessage = errorMessage;
            EndTimeUtc = DateTime.UtcNow.ToString("o");
        }

        public void SetAsComplete()
        {
            Status = JobStatus.Complete;
            EndTimeUtc = DateTime.UtcNow.ToString("o");
        }
    }

    public class JobUtils
    {
        // Setup jobs on user/app id cache key
        private static string BuildKey(string appId, string userId)
        {
            // For example, appId "a1" and userId "u1" give "Jobs:a1:u1", so there is one cached
            // list per app/user pair.
            return "Jobs:" + appId + ":" + userId;
        }

        // Retrieve all jobs for the specific user/application
        public static async Task<List<Job>> GetJobs(string appId, string userId, CacheWrapper cache)
        {
            var cacheKey = BuildKey(appId, userId);
            var json = await cache.Get(cacheKey);
            // Null means nothing is cached for the pair, and callers treat it as no jobs.
            if (json == null)
                return null;
            return (List<Job>)JsonConvert.DeserializeObject(json, typeof(List<Job>), SpecificationSerializer.serializerSettings);
        }

        // Assign a list of jobs to a user/application combination
        public static async Task SetJobs(string appId, string userId, List<Job> jobs, CacheWrapper cache)
        {
            var cacheKey = BuildKey(appId, userId);
            var json = JsonConvert.SerializeObject(jobs, SpecificationSerializer.serializerSettings);
            // The expiry argument is in seconds: 60*60*8 = 28800.
            await cache.Set(cacheKey, json, 60 * 60 * 8);       // 8 hours
        }

        // Delete job by job id from user/application jobs
        public static async Task DeleteJob(string appId, string userId, string jobId, CacheWrapper cache)
        {
            var jobs = await GetJobs(appId, userId, cache);
            if (jobs == null)
                return;
            var updatedJobs = jobs.FindAll(j => (j.Id != jobId));
            // The key is removed rather than an empty list stored, so GetJobs returns null
            // afterwards.
            if (updatedJobs.Count == 0)
            {
                var cacheKey = BuildKey(appId, userId);
                await cache.Remove(cacheKey);
            }
            else
            {
                await SetJobs(appId, userId, updatedJobs, cache);
            }
        }

        // Update job by job id from user/application jobs
        public static async Task UpdateJob(string appId, string userId, Job job, CacheWrapper cache)
        {
            var jobs = await GetJobs(appId, userId, cache);
            if (jobs == null)
            {
                jobs = new List<Job>();
            }
            // Remove any previous copy of this job
            var updatedJobs = jobs.FindAll(j => (j.Id != job.Id));
            // Remove any jobs that are no longer in progress
            updatedJobs = updatedJobs.FindAll(j => (j.Status == JobStatus.InProgress));
            // Add in this job update
            updatedJobs.Add(job);
            await SetJobs(appId, userId, updatedJobs, cache);
        }
    }
}
