(function () {
    'use strict';

    // The shared report page: /sharedReport/{hash}. Shows the totals per tag combination and the
    // tag rows per period of the chosen range.
    angular.module('app').controller('sharedReportContainerController', ['$scope', '$http', '$window', function ($scope, $http, $window) {
        var segments = $window.location.pathname.split('/').filter(function (s) { return s; });
        var hash = decodeURIComponent(segments[segments.length - 1] || '');
        var today = new Date();

        $scope.groupByOptions = ['Day', 'Week', 'Month', 'Year', 'User', 'Team', 'Timeline', 'All', 'HourOfDay'];
        $scope.filter = {
            from: new Date(today.getFullYear(), today.getMonth(), 1),
            to: new Date(today.getFullYear(), today.getMonth() + 1, 0),
            groupBy: 'Day'
        };

        function formatDate(date) {
            var pad = function (n) { return (n < 10 ? '0' : '') + n; };
            return date.getFullYear() + '-' + pad(date.getMonth() + 1) + '-' + pad(date.getDate());
        }

        // Dates come as "2024-06-01T00:00:00".
        $scope.dateName = function (text, groupBy) {
            return text.substring(0, groupBy === 'Year' ? 4 : groupBy === 'Month' ? 7 : 10);
        };

        // Columns are period starts, hours of day, or user, team or device names.
        $scope.columnName = function (column, groupBy) {
            if (typeof column === 'string' && /^\d{4}-\d\d-\d\dT/.test(column)) {
                return $scope.dateName(column, groupBy);
            }
            return groupBy === 'HourOfDay' ? column + ':00' : column;
        };

        $scope.load = function () {
            var params = {
                from: formatDate($scope.filter.from),
                to: formatDate($scope.filter.to),
                groupBy: $scope.filter.groupBy,
                hash: hash
            };
            var showError = function (response) {
                $scope.error = 'The report could not be loaded (HTTP ' + response.status + ').';
            };
            $scope.error = null;
            $http.get('sharedReport/getSharedReport', { params: params }).then(function (response) {
                $scope.report = response.data;
                $scope.reportGroupBy = params.groupBy;
            }, showError);
            // 204 (no activities) leaves the table null.
            $http.get('sharedReport/getSharedReportTable', { params: angular.extend({ maxResultCount: 100 }, params) }).then(function (response) {
                $scope.table = response.status === 204 ? null : response.data;
                $scope.tableGroupBy = params.groupBy;
            }, showError);
        };

        $scope.load();
    }]);
})();
