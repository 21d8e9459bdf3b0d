using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace norraRix.Personas.Views.Menu
{
    /// <summary>
    /// Ultimos movimientos page.
    /// </summary>
    public partial class UltimosMovimientos : ContentPage
    {
        /// <summary>
        /// The login user.
        /// </summary>
        private readonly User loginUser;

        /// <summary>
        /// The movements.
        /// </summary>
        public ObservableCollection<DisplayProcessMovement> processMovements { get; set; } = new ObservableCollection<DisplayProcessMovement>();

        /// <summary>
        /// The display movement timer.
        /// </summary>
        public System.Timers.Timer displayMovementTimer;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:norraRix.Personas.Views.Menu.UltimosMovimientos"/> class.
        /// </summary>
        public UltimosMovimientos()
        {
            InitializeComponent();
            this.SetupPage();

            // The stored login user supplies the refresh interval used by StartDisplayMovement.
            loginUser = PreferencesHelper.GetLoginUser();
            // The view is bound to the same collection instance that ProcessDisplayMovements edits
            // in place, so the collection must never be replaced.
            ProcessMovementsViewCollection.ItemsSource = processMovements;

            //set timer to null
            displayMovementTimer = null;
        }

        /// <summary>
        /// Lock back button pressed.
        /// </summary>
        /// <returns>Always <c>true</c>, so the back button is ignored.</returns>
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the page cannot be left with the
            // hardware back button.
            return true;
        }

        /// <summary>
        /// Ons the appearing.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            //get data to show when the page is loaded
            LoadData();
            // The timer is started on every appearance and stopped on every disappearance, so it
            // never runs while the page is hidden.
            StartDisplayMovement();
        }

        /// <summary>
        /// Ons the disappearing.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            //stop timer and release resources
            StopAndCleanDisplayMovement();
        }

        /// <summary>
        /// Refreshing the specified sender and e.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void RefreshView_Refreshing(object sender, EventArgs e)
        {
            try
            {
                //stop timer to prevent from repeating the action
                if (displayMovementTimer != null)
                    displayMovementTimer.Stop();

                //get data to show when the page is loaded
                LoadData();

                //scroll to first item if there are items
                if (processMovements.Count > 0)
                {
                    foreach (var item in processMovements.OrderByDescending(movement => movement.Fecha).ToList())
                        processMovements.Move(processMovements.IndexOf(item), processMovements.Count - 1);
                    // The refresh always scrolls to the top, even when nothing new arrived, unlike
                    // the timer path.
                    ProcessMovementsViewCollection.ScrollTo(0, -1, ScrollToPosition.MakeVisible, false);
                }
            }
            catch (Exception e1)
            {
                LogHelper.WriteLog($"DisplayMovementElapsed: '{e1.Message}'");
            }
            finally
            {
                //restart stopped timer as work has concluded
                if (displayMovementTimer != null)
                    displayMovementTimer.Start();

                // Clearing IsRefreshing in finally hides the pull-to-refresh indicator, even when
                // loading fails.
                RfhProcess.IsRefreshing = false;
            }
        }

        /// <summary>
        /// Starts the display movement.
        /// </summary>
        private void StartDisplayMovement()
        {
            // Disposing any previous timer first ensures that repeated appearances never leave two
            // timers firing.
            StopAndCleanDisplayMovement();

            //create timer to start moving displayMovements
            //after every appConfigurationn seconds
            var interval = 1000 * loginUser.AppConfiguration.PantallaInicioDetalladaRefresh;

            // The interval is in milliseconds, so a setting of 30 seconds gives 30000. A value of
            // zero or less makes the Timer constructor throw.
            displayMovementTimer = new System.Timers.Timer(interval);
            displayMovementTimer.Elapsed += DisplayMovementElapsed;
            // AutoReset keeps the timer firing every interval until it is stopped.
            displayMovementTimer.AutoReset = true;
            displayMovementTimer.Start();
        }

        /// <summary>
        /// Stops the and clean display movement.
        /// </summary>
        private void StopAndCleanDisplayMovement()
        {
            if (displayMovementTimer != null)
            {
                displayMovementTimer.Stop();
                // After Close and Dispose, the field is set to null so the null checks in the
                // handlers skip stopping and restarting the timer.
                displayMovementTimer.Close();
                displayMovementTimer.Dispose();
                displayMovementTimer = null;
            }
        }

        /// <summary>
        /// Displaies the movement elapsed.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void DisplayMovementElapsed(Object sender, ElapsedEventArgs e)
        {
            try
            {
                //stop timer to prevent from repeating the action
                if (displayMovementTimer != null)
                    displayMovementTimer.Stop();

                //get data to show when the page is loaded
                LoadData();
            }
            catch (Exception e1)
            {
                LogHelper.WriteLog($"DisplayMovementElapsed: '{e1.Message}'");
            }
            finally
            {
                //restart stopped timer as work has concluded
                if (displayMovementTimer != null)
                    displayMovementTimer.Start();
            }
        }

        /// <summary>
        /// Loads the data.
        /// </summary>
        private void LoadData()
        {
            try
            {
                //do all processing on main UI thread
                Device.BeginInvokeOnMainThread(() =>
                {
                    // This runs later on the main thread, outside the try below, so its errors are caught here
                    try
                    {
                        //boolean to determine if there has been an inserted movement
                        var displayInserted = false;

                        //get currently inserted, offline and spoofed movements
                        var insertedMovements = InsertedMovementHelper.GetDisplayInsertedMovements();
                        var offlineMovements = OfflineMovementHelper.GetDisplayOfflineMovements();
                        var spoofedMovements = SpoofedMovementHelper.GetDisplaySpoofedMovements();

                        //add all movements to a single list
                        var retrievedMovements = new List<DisplayProcessMovement>();
                        // Inserted, offline and spoofed movements are merged into one list, so an
                        // entry stays shown as long as any one of the three sources still returns it.
                        retrievedMovements.AddRange(insertedMovements);
                        retrievedMovements.AddRange(offlineMovements);
                        retrievedMovements.AddRange(spoofedMovements);

                        //process display movement based on the items available
                        ProcessDisplayMovements(retrievedMovements, processMovements, out displayInserted);

                        //scroll to first item if displayInserted is true
                        if (displayInserted && processMovements.Count > 0)
                        {
                            foreach (var item in processMovements.OrderByDescending(movement => movement.Fecha).ToList())
                                processMovements.Move(processMovements.IndexOf(item), processMovements.Count - 1);
                            // An index of 0 with group -1 targets the first item of an ungrouped list,
                            // which is where new movements are inserted.
                            ProcessMovementsViewCollection.ScrollTo(0, -1, ScrollToPosition.MakeVisible, false);
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.WriteLog($"LoadData: '{e.Message}'");
                    }
                });
            }
            catch (Exception e)
            {
                LogHelper.WriteLog($"LoadData: '{e.Message}'");
            }
        }

        /// <summary>
        /// Processes the display movements.
        /// </summary>
        /// <param name="retrievedMovements">Retrieved movements.</param>
        /// <param name="currentMovements">Current movements.</param>
        private void ProcessDisplayMovements(List<DisplayProcessMovement> retrievedMovements, ObservableCollection<DisplayProcessMovement> currentMovements, out bool shouldScrollToTop)
        {
            var hasInsertedMovement = false;

            try
            {
                //order by created date(descending)
                if (retrievedMovements != null && retrievedMovements.Count > 0)
                {
                    //order by time and reverse list
                    retrievedMovements = retrievedMovements.OrderByDescending(item => item.Fecha).ToList();
                    // Ordering descending and then reversing leaves the list oldest first, so each
                    // new item inserted at index 0 below ends up above the older ones. For
                    // example, dates 10:00, 11:00 and 12:00 are inserted in that order, and the
                    // view shows 12:00, 11:00, 10:00.
                    retrievedMovements.Reverse();

                    //remove obsolete items from list
                    currentMovements.ToList().ForEach(storedItem =>
                    {
                        //if item is not found in database listing, remove it
                        if (!retrievedMovements.Any(item => item.File == storedItem.File))
                        {
                            currentMovements.Remove(storedItem);
                        }
                    });

                    //insert new items from list
                    retrievedMovements.ForEach(castedItem =>
                    {
                        //if item is not found in current listing, insert it
                        if (!currentMovements.Any(item => item.File == castedItem.File))
                        {
                            // Each insertion raises a change notification, so the view updates
                            // item by item.
                            currentMovements.Insert(0, castedItem);
                            hasInsertedMovement = true;
                        }
                    });
                }
                else
                {
                    //process clearance of item when there is no item
                    if (currentMovements.Count > 0)
                        currentMovements.Clear();
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteLog($"ProcessDisplayMovements: '{e.Message}'");
            }

            // This is assigned after the try block, so the out value is set even when processing
            // throws. In that case it reports whatever was inserted before the failure.
            shouldScrollToTop = hasInsertedMovement;
        }

        /// <summary>
        /// Ons the selection changed.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void ProcessMovementsViewCollection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is CollectionView && sender != null)
            {
                //get selected item
                var viewCollection = sender as CollectionView;
                if (viewCollection != null && viewCollection.SelectedItem is DisplayProcessMovement)
                {
                    // The File value serves as the item's identifier, the same key used for
                    // matching during refresh.
                    string itemGuid = (viewCollection.SelectedItem as DisplayProcessMovement).File;
                    if(itemGuid != null)
                        Console.WriteLine("Toco " + itemGuid);
                }
            }
        }
    }
}
