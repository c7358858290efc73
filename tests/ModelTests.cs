using Newtonsoft.Json.Linq;
using QuadaNor.Model;
using Xunit;

namespace QuadaNor.Tests
{
    public class ModelTests
    {
        const string Cover = @"""id"": 11, ""family_id"": 7, ""title"": ""Cover"", ""text"": ""About"", ""marking"": null,
            ""tag"": ""t1"", ""latitude"": ""35.1"", ""longitude"": ""139.2"", ""room_id"": 1, ""language"": ""en"", ""type"": 2,
            ""firstedit"": ""2024-01-02T03:04:05.000Z"", ""lastedit"": ""2024-01-02T03:04:06.000Z"",
            ""content_lastedit"": ""2024-01-02T03:04:07.000Z"", ""owner_id"": 1, ""max_steps"": 100, ""is_long_text"": false,
            ""family"": { ""id"": 7, ""publish_status"": 1, ""limited_token"": ""tok"" }, ""editors_size"": 2, ""step_count"": 2,
            ""category"": { ""id"": 3, ""name"": ""category3"" },
            ""image"": { ""id"": 5, ""url_thumbnail"": ""http://localhost/uploads/images/5/thumbnail.jpg"",
                         ""url"": ""http://localhost/uploads/images/5/display.jpg"", ""url_origin"": ""http://localhost/uploads/images/5/original.jpg"" },
            ""video"": { ""id"": 9, ""file_name"": ""a.mp4"", ""url_mp4_transcoded"": ""http://localhost/uploads/videos/9/a.mp4"",
                         ""rotate_angle"": 90, ""mark_file"": null, ""base_video"": null },
            ""audio"": null";

        const string Steps = @"""steps"": [
            { ""id"": 21, ""title"": ""S1"", ""text"": ""one"", ""content_id"": 11, ""position"": 0,
              ""firstedit"": ""2024-01-02T03:04:05.000Z"", ""lastedit"": ""2024-01-02T03:04:05.000Z"",
              ""image"": { ""id"": 6, ""url"": ""http://localhost/uploads/images/6/display.jpg"" }, ""video"": null,
              ""audio"": { ""id"": 4, ""file_name"": ""v.wav"" } },
            { ""id"": 22, ""title"": ""S2"", ""text"": ""two"", ""content_id"": 11, ""position"": 1,
              ""firstedit"": ""2024-01-02T03:04:05.000Z"", ""lastedit"": ""2024-01-02T03:04:05.000Z"",
              ""image"": null, ""video"": null, ""audio"": null } ]";

        // The first load of a manual's steps as getStepsWithDialog does it: the manual from the
        // list, then the GetManual reply copied in with tracking off. A step edit must make the
        // manual dirty (not its cover), and the offline save (ToJObject) must read back through
        // the JToken constructor into the same manual, steps and dirty flag included.
        [Fact]
        public void ManualWithEditedStepSurvivesTheLocalSave()
        {
            IxranexManual manual = IxranexManual.getManuals("{\"contents_size\": 1, \"contents\": [{" + Cover + "}]}",
                true, ImagePriority.None, ImagePriority.None, ImagePriority.None)[0];
            Assert.Null(manual.Steps);

            manual.StopDirtyTraking();
            manual.Steps = new StepCollection();
            manual.Steps.StopDirtyTraking();
            bool first = true;
            foreach (IxranexStep step in IxranexStep.getSteps("{" + Cover + ", " + Steps + "}", manual))
            {
                if (first)
                {
                    Assert.IsType<IxranexManual>(step);
                    manual.Copy((IxranexManual)step);
                    first = false;
                }
                else
                {
                    step.setManual(manual);
                    manual.Steps.Add(step);
                }
            }
            manual.Steps.StartDirtyTracking();
            manual.StartDirtyTracking();
            Assert.False(manual.IsDirty);

            manual.Steps[1].Title = "S2 edited";
            Assert.True(manual.Steps[1].IsDirty);
            Assert.True(manual.IsDirty);
            Assert.False(manual.IsDirty2);
            Assert.Equal(2, manual.Steps[1].StepNo);

            JObject saved = new JObject();
            manual.ToJObject(saved);
            string text = saved.ToString();
            IxranexManual back = new IxranexManual(JObject.Parse(text));
            JObject again = new JObject();
            back.ToJObject(again);

            Assert.Equal(text, again.ToString());
            Assert.Equal(7, back.FamilyId);
            Assert.Equal(1, back.Publish_status);
            Assert.Equal("tok", back.Limited_token);
            Assert.Equal(3, back.Category.Id);
            Assert.Equal(5, back.Image.Id);
            Assert.Equal(90, back.Video.Rotate);
            Assert.Null(back.Video.File_name);
            Assert.Equal(manual.Content_lastedit, back.Content_lastedit);
            Assert.Equal(manual.Org_content_lastedit, back.Org_content_lastedit);
            Assert.Equal(2, back.Steps.Count);
            Assert.Same(back, back.Steps[0].Manual);
            Assert.Equal(4, back.Steps[0].Audio.Id);
            Assert.Same(IxranexImage.getNoImage(), back.Steps[1].Image);
            Assert.Equal("S2 edited", back.Steps[1].Title);
            Assert.True(back.Steps[1].IsDirty);
            Assert.False(back.Steps[0].IsDirty);
            Assert.False(back.IsDirty2);
        }

        // The offline data's Manuals file read back as loadVmData does it (a bare array, then
        // ClearDirty on the list): a cover edited before the save must still be sent by the sync.
        [Fact]
        public void CoverEditSurvivesTheLocalDataLoad()
        {
            IxranexManual manual = new IxranexManual(JObject.Parse("{" + Cover + ", " + Steps + "}"));
            manual.Title = "Cover edited";
            JArray saved = new JArray(IxranexStep.toJObject(manual));

            ManualCollection manuals = new ManualCollection(IxranexManual.getManuals(JArray.Parse(saved.ToString()),
                true, ImagePriority.None, ImagePriority.None, ImagePriority.None));
            manuals.ClearDirty();

            Assert.Equal("Cover edited", manuals[0].Title);
            Assert.True(manuals[0].IsDirty2);
        }

        // The sync list rests on these: a step not on the server yet is dirty whatever was
        // cleared, the sync item's type follows the model (a manual is a Cover only when asked),
        // and clearing the manual leaves a step's own change for the next sync.
        [Fact]
        public void SyncItemsFollowTheModelAndItsDirtyState()
        {
            IxranexManual manual = new IxranexManual(JObject.Parse("{" + Cover + ", " + Steps + "}"));
            IxranexStep added = new IxranexStep(manual);
            added.ClearDirty();
            manual.Steps.Add(added);
            manual.Steps[0].Text = "changed";
            manual.ClearDirty();

            Assert.True(added.IsDirty);
            Assert.True(manual.Steps[0].IsDirty);
            Assert.True(manual.IsDirty);
            Assert.True(manual.Steps.IsDirty);

            SyncItem root = new SyncItem(null, SyncOpType.None, SyncItemType.None);
            Assert.Equal(SyncItemType.Cover, new SyncItem(root, SyncOpType.UpdatedInLocal, manual, null, true).ItemType);
            Assert.Equal(SyncItemType.Manual, new SyncItem(root, SyncOpType.UpdatedInLocal, manual, null).ItemType);
            Assert.Equal(SyncItemType.Step, new SyncItem(root, SyncOpType.CreatedInLocal, added).ItemType);
            Assert.Equal(SyncItemType.Clip, new SyncItem(root, SyncOpType.CreatedInLocal, new IxranexClip(added)).ItemType);
            Assert.Equal(SyncItemType.Step, new SyncItem(root, SyncOpType.DeletedInLocal, null, manual.Steps[1]).ItemType);
            Assert.Equal(SyncItemType.Audio, new SyncItem(root, SyncOpType.CreatedInLocal, manual.Steps[0].Audio).ItemType);
        }

        // Steps reordered by drag and drop: the step numbers the lists show follow.
        [Fact]
        public void MovingAStepRenumbersTheOthers()
        {
            IxranexManual manual = new IxranexManual(JObject.Parse("{" + Cover + ", " + Steps + "}"));
            IxranexStep first = manual.Steps[0];
            bool renumbered = false;
            first.PropertyChanged += (s, e) => renumbered |= e.PropertyName == "StepNo";

            manual.Steps.Move(manual.Steps.Count - 1, 0);

            Assert.True(renumbered);
            Assert.Equal(2, first.StepNo);
        }

        // The image download queue serves by priority; clearing a priority moves its items to the
        // background queue, and clearing None, which has no queue, leaves everything in place.
        [Fact]
        public void ClearingAPriorityMovesItsDownloadsToTheBackground()
        {
            MyBlockingQueue queue = new MyBlockingQueue();
            ImageDownloadToken low = new ImageDownloadToken(ImageKind.Thumbnail, ImagePriority.Low, null);
            ImageDownloadToken high = new ImageDownloadToken(ImageKind.Thumbnail, ImagePriority.Heigh, null);
            queue.Enqueue(ImagePriority.Low, low);
            queue.Enqueue(ImagePriority.Heigh, high);

            queue.Clear(ImagePriority.None);
            queue.Clear(ImagePriority.Heigh);

            Assert.Equal(2, queue.Count);
            Assert.Same(low, queue.Dequeue());
            Assert.Same(high, queue.Dequeue());
            Assert.Equal(ImagePriority.Background, high.priority);
        }
    }
}
