/*
 * Exposes documentation articles by delegating every listing, search, lookup, save and delete to
 * one documentation repository; it keeps no state beyond that repository reference.
 */
using System.Collections.Generic;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class DocumentationService
    {
        private readonly DocumentationRepository _repo;

        public DocumentationService(DocumentationRepository repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// publishedOnly defaults to true here and in the by-module and search methods, so callers
        /// get the published-only filter unless they pass false explicitly.
        /// </summary>
        public List<DocumentationArticle> GetAllArticles(bool publishedOnly = true)
        {
            return _repo.GetAllArticles(publishedOnly);
        }

        public List<DocumentationArticle> GetArticlesByModule(string moduleKey, bool publishedOnly = true)
        {
            return _repo.GetArticlesByModule(moduleKey, publishedOnly);
        }

        public List<DocumentationArticle> SearchArticles(string query, bool publishedOnly = true)
        {
            return _repo.SearchArticles(query, publishedOnly);
        }

        /// <summary>
        /// Articles are keyed by a string rather than a Guid, and the result is nullable, so
        /// callers must handle a missing article.
        /// </summary>
        public DocumentationArticle? GetArticleById(string id)
        {
            return _repo.GetArticleById(id);
        }

        public List<DocumentationArticle> GetFeaturedArticles()
        {
            return _repo.GetFeaturedArticles();
        }

        public List<DocumentationModuleSummary> GetModuleSummaries()
        {
            return _repo.GetModuleSummaries();
        }

        public void SaveArticle(DocumentationArticle article)
        {
            _repo.SaveArticle(article);
        }

        public void DeleteArticle(string id)
        {
            _repo.DeleteArticle(id);
        }
    }
}
