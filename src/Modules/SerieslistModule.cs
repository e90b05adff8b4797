/*
 * Lets users list, edit, add and remove entries of the shared series list in Settings.Instance,
 * addressing each entry by its position in that list. Every route answers an AJAX request with the
 * whole list as JSON. Other requests get the "serieslist" view, or a redirect back to /serieslist
 * after a change. Each change is followed by Save(), so it is stored before the response is sent.
 */
using System;
using System.Dynamic;
using System.Linq;
using NLog;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using TvdbLib;
using TvdbLib.Data;

namespace XmltvEnhancer.Modules
{
    public class SerieslistModule : NancyModule
    {
        public SerieslistModule() : base("/serieslist")
        {
            Get["/"] = p =>
            {
                dynamic model = new ExpandoObject();
                model.SeriesList = Settings.Instance.SeriesList;
                model.IsEdit = false;

                if (!this.Request.IsAjaxRequest()) return View["serieslist", model];

                return Response.AsJson(Settings.Instance.SeriesList);
            };

            Get["/delete/{id}"] = p =>
            {
                // Only ids from 0 to Count-1 are accepted; with 3 entries, ids 3 and -1 both
                // return 404.
                if ((int) p.id < 0 || Settings.Instance.SeriesList.Count <= (int) p.id) return HttpStatusCode.NotFound;

                // Later entries each move down one place, so an index read before the delete may
                // now point at a different entry.
                Settings.Instance.SeriesList.RemoveAt(p.id);

                Settings.Instance.Save();

                return this.Request.IsAjaxRequest() ? Response.AsJson(Settings.Instance.SeriesList) : Response.AsRedirect("/serieslist");
            };

            Get["/update/{id}"] = p =>
            {
                if ((int) p.id < 0 || Settings.Instance.SeriesList.Count <= p.id) return HttpStatusCode.NotFound;

                dynamic model = new ExpandoObject();
                model.SeriesList = Settings.Instance.SeriesList;
                model.id = p.id;
                // IsEdit with id tells the shared view which row to show as a form.
                model.IsEdit = true;

                if (!this.Request.IsAjaxRequest()) return View["serieslist", model];

                return Response.AsJson(Settings.Instance.SeriesList);
            };

            Post["/update/{id}"] = p =>
            {
                if ((int) p.id < 0 || Settings.Instance.SeriesList.Count <= p.id) return HttpStatusCode.NotFound;

                // The bound object replaces the whole entry, not only the fields that were sent.
                var item = this.Bind<SimpleMatcher>();
                Settings.Instance.SeriesList[p.id] = item;

                Settings.Instance.Save();

                return this.Request.IsAjaxRequest() ? Response.AsJson(Settings.Instance.SeriesList) : Response.AsRedirect("/serieslist");
            };

            Post["/create"] = p =>
            {
                var item = this.Bind<SimpleMatcher>();

                // The new entry goes at the end, so its id equals the old Count.
                Settings.Instance.SeriesList.Add(item);

                Settings.Instance.Save();

                return this.Request.IsAjaxRequest() ? Response.AsJson(Settings.Instance.SeriesList) : Response.AsRedirect("/serieslist");
            };
        }
    }
}
