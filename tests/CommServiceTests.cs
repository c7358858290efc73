using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using QuadaNor.Model;
using Xunit;

namespace QuadaNor.Tests
{
    /// <summary>
    /// The content server stand-in on port 80 of a loopback address (CommService drops any other
    /// port), started once for the CommService tests and stopped after them.
    /// </summary>
    public class ContentServerFixture : IDisposable
    {
        public readonly ContentServer.Server Stub = new ContentServer.Server();

        public ContentServerFixture()
        {
            Stub.Start("127.0.0.1", 80);
        }

        public void Dispose()
        {
            Stub.Stop();
        }
    }

    // One class, so the tests run one after another on the shared CommService and port.
    public class CommServiceTests : IClassFixture<ContentServerFixture>
    {
        const string Guid2 = "test-device-2";
        readonly CommService svc = CommService.getSvc();
        readonly ContentServer.Server stub;

        public CommServiceTests(ContentServerFixture fixture)
        {
            stub = fixture.Stub;
            // SetUp drops the session and cookies of the previous test.
            svc.SetUp(false, false, false, null, null, false, null, null);
            svc.server = stub.Url;
            svc.serverUrl = stub.Url + "/api/v1";
        }

        // As CheckIn3: check in, then the user from the reply.
        IxranexUser CheckIn()
        {
            CommServiceResult checkin = svc.CheckIn("group1", "user1", "password1", "test-device", Guid2);
            Assert.True(checkin.isOK(), checkin.ToString());
            return new IxranexUser(IxranexBaseModel.getJObject(checkin.response)["owner"]["user"]);
        }

        // As ExecuteSyncItemManual for a manual made locally: create, then copy the server's copy in.
        IxranexManual CreateManual(string title)
        {
            var manual = new IxranexManual { Title = title, Text = "about", RoomId = 1 };
            CommServiceResult result = svc.CreateManual(manual, manual.RoomId);
            Assert.True(result.isOK(), result.ToString());
            manual.Copy(new IxranexManual(IxranexBaseModel.getJObject(result.response), false, ImagePriority.Low, ImagePriority.Medium, ImagePriority.Medium));
            return manual;
        }

        // As getStepsWithDialog: the cover first, its steps after it.
        IxranexStep[] GetManual(IxranexManual manual)
        {
            CommServiceResult result = svc.GetManual(manual.FamilyId.ToString(), "edit");
            Assert.True(result.isOK(), result.ToString());
            return IxranexStep.getSteps(result.response, manual, false, ImagePriority.None, ImagePriority.None, ImagePriority.None);
        }

        [Fact]
        public void CheckInThenBrowseRoomsManualsAndOneManual()
        {
            IxranexUser user = CheckIn();
            IxranexManual created = CreateManual("Browse me");

            CommServiceResult rooms = svc.GetRoomList();
            Assert.True(rooms.isOK(), rooms.ToString());
            Assert.Contains(IxranexRoom.getRooms(rooms.response), r => r.Id == 1);

            CommServiceResult list = svc.GetManualListN(user.Id.ToString(), 1);
            Assert.True(list.isOK(), list.ToString());
            IxranexManual listed = IxranexManual.getManuals(list.response, true, ImagePriority.Low, ImagePriority.None, ImagePriority.None)
                .Single(m => m.FamilyId == created.FamilyId);
            Assert.Equal("Browse me", listed.Title);
            Assert.Equal(1, listed.RoomId);

            var cover = (IxranexManual)GetManual(listed)[0];
            Assert.Equal(created.Id, cover.Id);
            Assert.Equal("about", cover.Text);
        }

        [Fact]
        public void ManualAndStepAreCreatedUpdatedAndDeleted()
        {
            CheckIn();
            IxranexManual manual = CreateManual("Draft");
            Assert.True(manual.Id > 0 && manual.FamilyId > 0);

            // As synOneManual: a new step is created and takes the server's id.
            var step = new IxranexStep(manual) { Title = "Step 1", Text = "one" };
            CommServiceResult created = svc.CreateStep(step, manual.Id);
            Assert.True(created.isOK(), created.ToString());
            step.Id = (int)IxranexBaseModel.getJObject(created.response)["id"];

            step.Title = "Step 1 edited";
            Assert.True(svc.UpdateStep(step).isOK());
            manual.Title = "Final";
            Assert.True(svc.UpdateManual(manual).isOK());

            IxranexStep[] read = GetManual(manual);
            Assert.Equal("Final", read[0].Title);
            Assert.Equal(2, read.Length);
            Assert.Equal(step.Id, read[1].Id);
            Assert.Equal("Step 1 edited", read[1].Title);

            Assert.True(svc.DeleteStep(read[1]).isOK());
            Assert.Single(GetManual(manual));

            Assert.True(svc.DeleteManual(manual).isOK());
            Assert.Equal(HttpStatusCode.NotFound, svc.GetManual(manual.FamilyId.ToString(), "edit").statusCode);
        }

        [Fact]
        public void CheckSessionFailsAfterCheckOut()
        {
            CheckIn();
            Assert.True(svc.CheckSession(Guid2).isOK());

            Assert.True(svc.CheckOut().isOK());
            CommServiceResult session = svc.CheckSession(Guid2);
            Assert.Null(session.ex);
            Assert.Equal(HttpStatusCode.Forbidden, session.statusCode);
        }

        [Fact]
        public void CallBeforeCheckInReportsNotCheckedIn()
        {
            CommServiceResult rooms = svc.GetRoomList();
            Assert.False(rooms.isOK());
            Assert.Equal("not checked in yet", rooms.ex.Message);
        }
    }
}
