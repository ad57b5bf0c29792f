using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octokit;

namespace IxleBex
{
    /// <summary>
    /// Reads folders and files of a repository through the cloud's contents API (Octokit), at the
    /// address that AppSetting holds.
    /// </summary>
    class GitHubHelper
    {
        public static string DorroTorPat => AppSetting.Instance.DorroTorToken;
        public static string LansalioMotorsportsPat => AppSetting.Instance.LansalioMotorsportsToken;

        private readonly GitHubClient _client;

        /// <param name="token">Access token; empty sends the requests without one</param>
        public GitHubHelper(string token)
        {
            _client = new GitHubClient(new ProductHeaderValue("ZALRONIX-Device-Manager"), new Uri(AppSetting.Instance.CloudApiAddress));
            if (!string.IsNullOrEmpty(token))
                _client.Credentials = new Credentials(token);
        }

        public byte[] GetRawContent(string owner, string repo, string branch, string path)
            => _client.Repository.Content.GetRawContentByRef(owner, repo, path, branch).GetAwaiter().GetResult();

        /// <summary>
        /// The files of a folder whose names end with the extension.
        /// </summary>
        public List<RepositoryContent> GetFileList(string owner, string repo, string branch, string folder, string extension)
            => _client.Repository.Content.GetAllContentsByRef(owner, repo, folder, branch).GetAwaiter().GetResult()
                .Where(item => item.Type == ContentType.File && item.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                .ToList();

        public void DownloadFile(string owner, string repo, string branch, string path, string localPath)
            => File.WriteAllBytes(localPath, GetRawContent(owner, repo, branch, path));
    }
}
