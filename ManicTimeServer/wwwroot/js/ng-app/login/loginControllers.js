// The forms of the set-password and reset-password pages, posted as form fields. The pages print
// their values into the globals user and mailingEnabled.
angular.module('app')
    .factory('postForm', ['$http', '$httpParamSerializer', function ($http, $httpParamSerializer) {
        return function (url, fields) {
            return $http.post(url, $httpParamSerializer(fields), { headers: { 'Content-Type': 'application/x-www-form-urlencoded' } });
        };
    }])
    .controller('setPasswordController', ['$scope', '$window', 'postForm', function ($scope, $window, postForm) {
        $scope.user = $window.user;
        $scope.form = {};
        $scope.setPassword = function () {
            // The token is in the page's own query string.
            postForm('setPassword' + $window.location.search, { password: $scope.form.password })
                .then(function () { $scope.done = true; }, function () { $scope.failed = true; });
        };
    }])
    .controller('resetPasswordController', ['$scope', '$window', 'postForm', function ($scope, $window, postForm) {
        $scope.mailingEnabled = $window.mailingEnabled;
        $scope.form = {};
        $scope.send = function () {
            postForm('resetPassword', { username: $scope.form.username })
                .then(function () { $scope.sent = true; }, function () { $scope.failed = true; });
        };
    }]);
